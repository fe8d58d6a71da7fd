// Stand-in for the VIES query service: answers the query form that VATValidator posts, from the traders
// in register.txt, on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace Vies
{
	public class ViesService
	{
		private static readonly string Page = "<!DOCTYPE html>\n<html lang=\"{0}\">\n<head><meta charset=\"UTF-8\" /><title>VIES VAT number validation</title></head>\n<body>\n{1}</body>\n</html>\n" ;
		private static readonly string QueryForm = "<form action=\"viesquer.do\" method=\"post\">\n<p>Invalid input: give a number, and a registered requester if any.</p>\n<input type=\"text\" name=\"memberStateCode\" />\n<input type=\"text\" name=\"number\" />\n<input type=\"text\" name=\"requesterMemberStateCode\" />\n<input type=\"text\" name=\"requesterNumber\" />\n<input type=\"submit\" name=\"check\" value=\"Verify\" />\n</form>\n" ;

		private readonly HttpListener listener = new HttpListener() ;
		private readonly List<string[]> lstTraders = new List<string[]>() ;

		public ViesService( string strPrefix )
		{
			listener.Prefixes.Add( strPrefix ) ;

			foreach ( string strLine in File.ReadAllLines( Path.Combine( AppContext.BaseDirectory, "register.txt" ) ) )
			{
				if ( !String.IsNullOrWhiteSpace( strLine ) && !strLine.StartsWith( "#" ) ) lstTraders.Add( strLine.Split( '\t' ) ) ;
			}
		}

		public void Start()
		{
			listener.Start() ;
			new Thread( Serve ) { IsBackground = true }.Start() ;
		}

		public void Stop()
		{
			listener.Close() ;
		}

		private void Serve()
		{
			while ( listener.IsListening )
			{
				// Stop ends GetContext with an exception; a client that goes away ends only its own answer.
				try { Answer( listener.GetContext() ) ; }
				catch ( Exception ) { }
			}
		}

		private void Answer( HttpListenerContext context )
		{
			HttpListenerResponse response = context.Response ;

			if ( "POST" != context.Request.HttpMethod || "/taxation_customs/vies/viesquer.do" != context.Request.Url.AbsolutePath )
			{
				response.StatusCode = 404 ;
				response.Close() ;
				return ;
			}

			string strBody = "" ;
			using ( StreamReader srReader = new StreamReader( context.Request.InputStream ) ) { strBody = srReader.ReadToEnd() ; }
			NameValueCollection dictFields = HttpUtility.ParseQueryString( strBody ) ;

			string strState = dictFields[ "memberStateCode" ] ?? "" ;
			string strNumber = ( dictFields[ "number" ] ?? "" ).Trim() ;
			string strRequesterState = dictFields[ "requesterMemberStateCode" ] ?? "" ;
			string strRequesterNumber = dictFields[ "requesterNumber" ] ?? "" ;
			bool bRequester = !String.IsNullOrEmpty( strRequesterState ) || !String.IsNullOrEmpty( strRequesterNumber ) ;

			string strContent = QueryForm ;
			if ( !String.IsNullOrEmpty( strNumber ) && ( !bRequester || null != Find( strRequesterState, strRequesterNumber ) ) ) strContent = ResultTable( strState, strNumber, Find( strState, strNumber ), bRequester ) ;

			byte[] arBytes = Encoding.UTF8.GetBytes( String.Format( Page, context.Request.QueryString[ "locale" ], strContent ) ) ;
			response.ContentType = "text/html; charset=UTF-8" ;
			response.ContentLength64 = arBytes.Length ;
			response.OutputStream.Write( arBytes, 0, arBytes.Length ) ;
			response.Close() ;
		}

		/// <summary>
		/// The trader registered under the state code and number, both compared ignoring case and the
		/// number ignoring spaces; null when there is none.
		/// </summary>
		private string[] Find( string strState, string strNumber )
		{
			return lstTraders.FirstOrDefault( arTrader => String.Equals( arTrader[ 0 ], strState, StringComparison.OrdinalIgnoreCase ) && String.Equals( arTrader[ 1 ].Replace( " ", "" ), strNumber.Replace( " ", "" ), StringComparison.OrdinalIgnoreCase ) ) ;
		}

		/// <summary>
		/// The status row, then one row a result item, in the order of the library's DataItem.
		/// </summary>
		private static string ResultTable( string strState, string strNumber, string[] arTrader, bool bRequester )
		{
			StringBuilder sbTable = new StringBuilder( "<table id=\"vatResponseFormTable\">\n" ) ;

			if ( null != arTrader ) sbTable.Append( "<tr><td class=\"validStyle\" colspan=\"2\">Yes, valid VAT number</td></tr>\n" ) ;
			else sbTable.Append( "<tr><td class=\"invalidStyle\" colspan=\"2\">No, invalid VAT number</td></tr>\n" ) ;

			sbTable.Append( Row( "Member State", strState ) ) ;
			sbTable.Append( Row( "VAT Number", ( null != arTrader ) ? arTrader[ 1 ] : strNumber ) ) ;
			sbTable.Append( Row( "Date when request received", DateTime.Now.ToString( "yyyy/MM/dd HH:mm:ss" ) ) ) ;

			if ( null != arTrader )
			{
				sbTable.Append( Row( "Name", arTrader[ 2 ] ) ) ;
				sbTable.Append( Row( "Address", String.Join( "<br />", arTrader.Skip( 3 ) ) ) ) ;
				if ( bRequester ) sbTable.Append( Row( "Consultation Number", Guid.NewGuid().ToString( "N" ).Substring( 0, 16 ).ToUpper() ) ) ;
			}

			return sbTable.Append( "</table>\n" ).ToString() ;
		}

		private static string Row( string strLabel, string strValue )
		{
			return String.Format( "<tr><td class=\"labelStyle\">{0}</td><td>{1}</td></tr>\n", strLabel, strValue ) ;
		}
	}
}
