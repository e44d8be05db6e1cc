/*
 * Drives Controller.Execute the way a host does: each test writes script source beside
 * ManagedAppContainer.dll, sends a request and then polls. The answers checked are 1 while
 * compiling, 0 on success, 2 for a compile error or a throwing script, and 3 for a missing file;
 * language 0 is C#, 1 Visual Basic and 3 a built library. Request fixes the body, address and
 * parameters, so every echo can be checked against one exact string. RequestAtOnce lines threads
 * up on a Barrier to test requests that arrive together.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

using ManagedAppContainer;
using Microsoft.CSharp;
using Xunit;

namespace ManagedAppContainer.Tests
{
    /// <summary>
    /// Runs scripts through Controller as a host does
    /// </summary>
    public class ControllerTests
    {
        // The folder of ManagedAppContainer.dll, where the scripts lie and the host works
        private static readonly String strOutputPath = Path.GetDirectoryName( typeof( Controller ).Assembly.Location );

        /// <summary>
        /// xUnit builds a new ControllerTests for each test, so each test starts with a Controller
        /// field of its own.
        /// </summary>
        private readonly Controller controller = new Controller();

        // A C# script Name.Name that answers with a prefix, the body, REMOTE_ADDR and parameters
        private static String CSharpScript( String strName, String strStatement )
        {
            // Class and namespace share strName, so the type is strName.strName, for example
            // RunsCs.RunsCs; the parameters are named b, env and io because EchoStatement refers
            // to them.
            return "using System.Collections; using System.Text;\n"
                + "namespace " + strName + " {\n"
                + "public class " + strName + " : ManagedAppContainer.Proxy {\n"
                + "public override void Execute( byte[] b, Hashtable env, ref byte[] io ) {\n"
                + strStatement + "\n"
                + "} } }\n";
        }

        private static String EchoStatement( String strPrefix )
        {
            return "io = Encoding.UTF8.GetBytes( \"" + strPrefix + ":\" + Encoding.UTF8.GetString( b ) + \"|\" "
                + "+ Encoding.UTF8.GetString( (byte[]) env[\"REMOTE_ADDR\"] ) + \"|\" + Encoding.UTF8.GetString( io ) );";
        }

        private static String WriteScript( String strFileName, String strSource )
        {
            // An existing file of the same name is overwritten, which ChangedScriptIsRebuilt
            // relies on.
            String strPath = Path.Combine( strOutputPath, strFileName );
            File.WriteAllText( strPath, strSource );
            return strPath;
        }

        // One request: the return value and the output as text
        private int Request( int nLanguage, String strPath, out String strOutput )
        {
            // The return value is reset and a fresh "p=1" buffer is made on every call, because
            // Execute replaces the buffer with the output.
            int nReturnValue = 0;
            byte[] buffer = Encoding.UTF8.GetBytes( "p=1" );
            controller.Execute( ref nReturnValue, nLanguage, strPath, Encoding.UTF8.GetBytes( "body" ), Encoding.UTF8.GetBytes( "127.0.0.1" ), ref buffer );
            strOutput = Encoding.UTF8.GetString( buffer );
            return nReturnValue;
        }

        // Waits briefly and asks again, for a bounded time, while the answer is 1 (compiling)
        private int AskAgainWhileCompiling( int nLanguage, String strPath, out String strOutput )
        {
            // The loop sleeps before every request and stops on any answer other than 1. After 60
            // seconds it returns the last 1, so the caller's Assert fails rather than hanging.
            Stopwatch watch = Stopwatch.StartNew();
            int nReturnValue;
            do
            {
                Thread.Sleep( 100 );
                nReturnValue = Request( nLanguage, strPath, out strOutput );
            }
            while( nReturnValue == 1 && watch.Elapsed.TotalSeconds < 60 );
            return nReturnValue;
        }

        // Several requests at once, each on a thread of its own: their return values
        private int[] RequestAtOnce( int nLanguage, String strPath, String[] outputs )
        {
            int[] returnValues = new int[outputs.Length];
            // Every thread waits here until all have started, so the requests reach the controller
            // as nearly together as possible.
            Barrier barrier = new Barrier( outputs.Length );
            Thread[] threads = new Thread[outputs.Length];
            for( int i=0; i<threads.Length; i++ )
            {
                // Each lambda gets its own copy of the index; capturing i directly would let the
                // threads see it after the loop has moved on.
                int n = i;
                threads[n] = new Thread( () =>
                {
                    barrier.SignalAndWait();
                    returnValues[n] = Request( nLanguage, strPath, out outputs[n] );
                } );
                threads[n].Start();
            }
            // Joining all threads before returning ensures returnValues and outputs are fully
            // written.
            foreach( Thread thread in threads )
            {
                thread.Join();
            }
            return returnValues;
        }

        [Fact]
        public void CSharpScriptCompilesThenRuns()
        {
            String strPath = WriteScript( "RunsCs.cs", CSharpScript( "RunsCs", EchoStatement( "cs" ) ) );
            String strOutput;

            // The first request for new source starts the build and answers 1; its output is
            // ignored.
            Assert.Equal( 1, Request( 0, strPath, out strOutput ) );
            Assert.Equal( 0, AskAgainWhileCompiling( 0, strPath, out strOutput ) );
            Assert.Equal( "cs:body|127.0.0.1|p=1", strOutput );
        }

        [Fact]
        public void ChangedScriptIsRebuilt()
        {
            String strPath = WriteScript( "Changes.cs", CSharpScript( "Changes", EchoStatement( "old" ) ) );
            String strOutput;
            Assert.Equal( 1, Request( 0, strPath, out strOutput ) );
            Assert.Equal( 0, AskAgainWhileCompiling( 0, strPath, out strOutput ) );
            Assert.Equal( "old:body|127.0.0.1|p=1", strOutput );

            // The new version notes each domain it is loaded into
            File.Delete( "Changes.log" );
            WriteScript( "Changes.cs", CSharpScript( "Changes", EchoStatement( "new" ) )
                .Replace( "public override", "public Changes() { System.IO.File.AppendAllText( \"Changes.log\", \"loaded\\n\" ); } public override" ) );
            // Moving the write time a minute ahead makes the rewrite count as a change even if it
            // lands within the old file's timestamp.
            File.SetLastWriteTime( strPath, DateTime.Now.AddMinutes( 1 ) );

            // Requests that come at once after the change start one build between them
            RequestAtOnce( 0, strPath, new String[4] );
            Assert.Equal( 0, AskAgainWhileCompiling( 0, strPath, out strOutput ) );
            Assert.Equal( "new:body|127.0.0.1|p=1", strOutput );
            // A single "loaded" line means the new class was constructed once across all five
            // requests.
            Assert.Equal( "loaded\n", File.ReadAllText( "Changes.log" ) );
        }

        [Fact]
        public void ReadyLibraryRunsAtOnce()
        {
            // The library answers with the name of its domain after the echo
            String strSourcePath = WriteScript( "ReadyLib.src", CSharpScript( "ReadyLib", EchoStatement( "lib" )
                + " io = Encoding.UTF8.GetBytes( Encoding.UTF8.GetString( io ) + \"|\" + System.AppDomain.CurrentDomain.FriendlyName );" ) );
            String strPath = Path.Combine( strOutputPath, "ReadyLib.dll" );
            // The library is built here, so language 3 answers 0 on its first request with no
            // compiling answer.
            CompilerParameters cp = new CompilerParameters( new String[] { "ManagedAppContainer.dll" }, strPath );
            CompilerResults cr = new CSharpCodeProvider().CompileAssemblyFromFile( cp, strSourcePath );
            Assert.False( cr.Errors.HasErrors );
            String strOutput;

            Assert.Equal( 0, Request( 3, strPath, out strOutput ) );
            // The prefix checks that the library runs in a domain whose name starts with MAC.
            Assert.StartsWith( "lib:body|127.0.0.1|p=1|MAC", strOutput );

            // Requests that come at once after the library changed share one new domain
            File.SetLastWriteTime( strPath, DateTime.Now.AddMinutes( 1 ) );
            String[] outputs = new String[4];
            Assert.Equal( new int[] { 0, 0, 0, 0 }, RequestAtOnce( 3, strPath, outputs ) );
            // Only the domain name at the end can differ from the earlier output. A set of one
            // shows that all four requests ran in the same domain.
            Assert.NotEqual( strOutput, outputs[0] );
            Assert.Single( new HashSet<String>( outputs ) );
        }

        [Fact]
        public void VisualBasicScriptCompilesThenRuns()
        {
            String strPath = WriteScript( "RunsVb.vb",
                "Imports System.Collections\nImports System.Text\n"
                + "Namespace RunsVb\nPublic Class RunsVb\nInherits ManagedAppContainer.Proxy\n"
                + "Public Overrides Sub Execute(b As Byte(), env As Hashtable, ByRef io As Byte())\n"
                + "io = Encoding.UTF8.GetBytes(\"vb:\" & Encoding.UTF8.GetString(b) & \"|\" & Encoding.UTF8.GetString(CType(env(\"REMOTE_ADDR\"), Byte())) & \"|\" & Encoding.UTF8.GetString(io))\n"
                + "End Sub\nEnd Class\nEnd Namespace\n" );
            String strOutput;

            Assert.Equal( 1, Request( 1, strPath, out strOutput ) );
            Assert.Equal( 0, AskAgainWhileCompiling( 1, strPath, out strOutput ) );
            Assert.Equal( "vb:body|127.0.0.1|p=1", strOutput );
        }

        [Fact]
        public void FailuresAnswerWithTheirCodes()
        {
            String strOutput;

            // A compile error answers 2 with one line an error
            String strBroken = WriteScript( "Broken.cs", CSharpScript( "Broken", "io = ;" ) );
            Assert.Equal( 1, Request( 0, strBroken, out strOutput ) );
            Assert.Equal( 2, AskAgainWhileCompiling( 0, strBroken, out strOutput ) );
            // Each line must read "Ln N Col M: message", with nothing else in the output.
            Assert.Matches( "^(Ln \\d+ Col \\d+: [^\n]+\n)+$", strOutput );

            // A missing file answers 3
            Assert.Equal( 3, Request( 0, Path.Combine( strOutputPath, "Missing.cs" ), out strOutput ) );

            // A script that throws answers 2 with its message
            String strThrows = WriteScript( "Throws.cs", CSharpScript( "Throws", "throw new System.InvalidOperationException( \"script failed\" );" ) );
            Assert.Equal( 1, Request( 0, strThrows, out strOutput ) );
            Assert.Equal( 2, AskAgainWhileCompiling( 0, strThrows, out strOutput ) );
            Assert.Equal( "script failed", strOutput );

            // A compiled script whose file is then deleted answers 3
            File.Delete( strThrows );
            // Once the source file is gone the answer is 3, even though a build of it already
            // exists.
            Assert.Equal( 3, Request( 0, strThrows, out strOutput ) );
        }
    }
}
