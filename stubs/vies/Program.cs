// Stand-in for the VIES query service: starts ViesService on the prefix given, and runs until stopped.
using System;
using System.Threading;

namespace Vies
{
	public static class Program
	{
		public static void Main( string[] args )
		{
			string strPrefix = ( 0 < args.Length ) ? args[ 0 ] : "http://127.0.0.1:8080/" ;

			ViesService vies = new ViesService( strPrefix ) ;
			vies.Start() ;

			Console.WriteLine( "VIES stand-in listening on {0}", strPrefix ) ;
			Thread.Sleep( Timeout.Infinite ) ;
		}
	}
}
