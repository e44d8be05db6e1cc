using System;
using System.Text;
using System.Threading;

using ManagedAppContainer;

namespace Example
{
    /// <summary>
    /// A host that answers one request: mono Example.exe LANGUAGE SCRIPT [BODY [PARAMETERS]]
    /// </summary>
    public static class Program
    {
        public static int Main( String[] args )
        {
            if( args.Length < 2 )
            {
                Console.Error.WriteLine( "usage: Example.exe LANGUAGE SCRIPT [BODY [PARAMETERS]]" );
                return 1;
            }
            int nLanguage = Int32.Parse( args[0] );
            String strScriptPath = System.IO.Path.GetFullPath( args[1] );
            byte[] strEntityBody = Encoding.UTF8.GetBytes( args.Length > 2 ? args[2] : "" );
            byte[] strIPAddress = Encoding.UTF8.GetBytes( "127.0.0.1" );
            String strParameters = args.Length > 3 ? args[3] : "";

            Controller controller = new Controller();
            int nReturnValue;
            // Execute leaves the buffer alone while it answers 1, so it is filled once
            byte[] buffer = Encoding.UTF8.GetBytes( strParameters );
            // Ask again while the script is being compiled
            do
            {
                nReturnValue = 0;
                controller.Execute( ref nReturnValue, nLanguage, strScriptPath, strEntityBody, strIPAddress, ref buffer );
                if( nReturnValue == 1 )
                {
                    Thread.Sleep( 100 );
                }
            }
            while( nReturnValue == 1 );

            Console.WriteLine( nReturnValue );
            Console.WriteLine( Encoding.UTF8.GetString( buffer ) );
            return 0;
        }
    }
}
