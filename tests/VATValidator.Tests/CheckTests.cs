using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

using Xunit;

using Vies;

namespace NorneDor.Tests
{
	/// <summary>
	/// Every test that sets VATValidatorServiceUrl stays in this class, as xunit runs classes in parallel.
	/// </summary>
	public class CheckTests : IDisposable
	{
		private readonly ViesService vies ;
		/// <summary>
		/// Filled by IsValidVAT through ref. Since xunit builds a new instance for each test, a
		/// test reads only its own results.
		/// </summary>
		private Dictionary<VATValidator.DataItem, string> dictResults = new Dictionary<VATValidator.DataItem, string>() ;
		private string strWebMasterMessage = "" ;

		public CheckTests()
		{
			int iPort = FreePort() ;

			// The listener prefix needs the trailing slash, which the variable set below leaves
			// off.
			vies = new ViesService( String.Format( "http://127.0.0.1:{0}/", iPort ) ) ;
			vies.Start() ;
			Environment.SetEnvironmentVariable( "VATValidatorServiceUrl", String.Format( "http://127.0.0.1:{0}", iPort ) ) ;
		}

		public void Dispose()
		{
			vies.Stop() ;
		}

		private static int FreePort()
		{
			// Port 0 lets the system pick a free port, and stopping at once releases it for the
			// caller to bind.
			TcpListener tcpListener = new TcpListener( IPAddress.Loopback, 0 ) ;
			tcpListener.Start() ;
			int iPort = ( (IPEndPoint)tcpListener.LocalEndpoint ).Port ;
			tcpListener.Stop() ;
			return iPort ;
		}

		private bool Check( VATValidator validator, VATValidator.MemberState eState, string strNumber )
		{
			return validator.IsValidVAT( eState, strNumber, VATValidator.Language.English, ref dictResults, ref strWebMasterMessage ) ;
		}

		[Fact]
		public void RegisteredNumberIsValid()
		{
			Assert.True( Check( new VATValidator(), VATValidator.MemberState.TheNetherlands, "123456789b01" ) ) ;

			Assert.Equal( VATValidator.GetAllItems().Take( 6 ), dictResults.Keys ) ;
			Assert.Equal( "Voorbeeld Handel B.V.", dictResults[ VATValidator.DataItem.Name ] ) ;
			Assert.Equal( "Kerkstraat 1\n1234 AB Amsterdam", dictResults[ VATValidator.DataItem.Address ] ) ;
		}

		[Fact]
		public void UnregisteredNumberIsInvalid()
		{
			Assert.False( Check( new VATValidator(), VATValidator.MemberState.TheNetherlands, "999999999B01" ) ) ;

			Assert.Equal( "No, invalid VAT number", dictResults[ VATValidator.DataItem.Status ] ) ;
		}

		[Fact]
		public void EmptyNumberIsInvalidInput()
		{
			VATValidator.ParsingException e = Assert.Throws<VATValidator.ParsingException>( () => Check( new VATValidator(), VATValidator.MemberState.Germany, "" ) ) ;

			Assert.Equal( "Invalid input data.", e.Message ) ;
		}

		[Fact]
		public void IdentifiedRequesterGetsConsultationReference()
		{
			Assert.True( Check( new VATValidator( VATValidator.MemberState.TheNetherlands, "123456789B01" ), VATValidator.MemberState.Germany, "123456789" ) ) ;

			Assert.False( String.IsNullOrEmpty( dictResults[ VATValidator.DataItem.ConsultationReference ] ) ) ;
		}

		[Fact]
		public void StringOverloadRejectsUnknownState()
		{
			Assert.Throws<VATValidator.InvalidParameter>( () => new VATValidator().IsValidVAT( "XX", "123456789", "en", ref dictResults, ref strWebMasterMessage ) ) ;
		}

		[Fact]
		public void NoServerIsServerException()
		{
			Environment.SetEnvironmentVariable( "VATValidatorServiceUrl", String.Format( "http://127.0.0.1:{0}", FreePort() ) ) ;

			Assert.Throws<VATValidator.ServerException>( () => Check( new VATValidator(), VATValidator.MemberState.Germany, "123456789" ) ) ;
		}

		[Theory]
		[InlineData( "<html><body>Service unavailable</body></html>", "Invalid or unrecognized VAT server response data. Please contact support." )]
		[InlineData( "<table id=\"vatResponseFormTable\"><tr><td class=\"validStyle\">Yes, valid VAT number</td></table>", "Invalid or unrecognized VAT server response data. Please contact support." )]
		[InlineData( "<table id=\"vatResponseFormTable\"><tr><td>Member State</td><td>DE</td></tr></table>", "VAT check DLL is outdated. Error 0x80000003." )]
		public void UnreadableAnswerIsParsingException( string strBody, string strMessage )
		{
			int iPort = FreePort() ;
			HttpListener listener = new HttpListener() ;
			listener.Prefixes.Add( String.Format( "http://127.0.0.1:{0}/", iPort ) ) ;
			listener.Start() ;
			Environment.SetEnvironmentVariable( "VATValidatorServiceUrl", String.Format( "http://127.0.0.1:{0}", iPort ) ) ;

			// Answers exactly one request with the fixed body, whatever its method or path,
			// leaving the status at the default 200.
			Task.Run( () =>
			{
				HttpListenerContext context = listener.GetContext() ;
				byte[] arBytes = Encoding.UTF8.GetBytes( strBody ) ;
				context.Response.OutputStream.Write( arBytes, 0, arBytes.Length ) ;
				context.Response.Close() ;
			} ) ;

			try
			{
				VATValidator.ParsingException e = Assert.Throws<VATValidator.ParsingException>( () => Check( new VATValidator(), VATValidator.MemberState.Germany, "123456789" ) ) ;

				Assert.Equal( strMessage, e.Message ) ;
			}
			finally
			{
				// Closing in finally frees the port even when an assertion fails.
				listener.Close() ;
			}
		}
	}
}
