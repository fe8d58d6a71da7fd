/*
 * Command-line check of one VAT number: the arguments pick the state, the number and the answer
 * language, plus an optional requester identity, and the outcome is printed with one labelled line
 * for each returned item.
 */
using System;
using System.Collections.Generic;

using NorneDor;

namespace Example
{
	public static class Program
	{
		/// <summary>
		/// Checks one VAT number: Example STATE NUMBER LANGUAGE [REQUESTER_STATE REQUESTER_NUMBER]
		/// </summary>
		public static int Main( string[] args )
		{
			// Only three or five arguments are accepted, so four, a requester state without its
			// number, also ends here.
			if ( 3 != args.Length && 5 != args.Length )
			{
				Console.WriteLine( "Usage: Example STATE NUMBER LANGUAGE [REQUESTER_STATE REQUESTER_NUMBER]" ) ;
				return 1 ;
			}

			try
			{
				// The requester state is turned from its code into the enum first, so an unknown
				// code raises InvalidParameter, caught below.
				VATValidator validator = ( 5 == args.Length ) ? new VATValidator( VATValidator.GetMemberState( args[ 3 ] ), args[ 4 ] ) : new VATValidator() ;
				Dictionary<VATValidator.DataItem, string> dictResults = new Dictionary<VATValidator.DataItem, string>() ;
				string strWebMasterMessage = "" ;

				bool bValid = validator.IsValidVAT( args[ 0 ], args[ 1 ], args[ 2 ], ref dictResults, ref strWebMasterMessage ) ;

				Console.WriteLine( String.Format( "{0} {1}: {2}", args[ 0 ], args[ 1 ], bValid ? "valid" : "invalid" ) ) ;
				foreach ( KeyValuePair<VATValidator.DataItem, string> kvItem in dictResults )
				{
					Console.WriteLine( String.Format( "{0}: {1}", VATValidator.GetItemName( kvItem.Key, VATValidator.GetLanguage( args[ 2 ] ) ), kvItem.Value ) ) ;
				}
				// An invalid number still exits with 0. Only bad input, an unreadable answer or a
				// server failure give 1, and any other exception is not caught.
				return 0 ;
			}
			catch ( Exception e ) when ( e is VATValidator.InvalidParameter || e is VATValidator.ParsingException || e is VATValidator.ServerException )
			{
				Console.WriteLine( e.Message ) ;
				return 1 ;
			}
		}
	}
}
