// Stand-in for the framework's Microsoft.JScript.JScriptCodeProvider. Mono ships no
// Microsoft.JScript.dll and no JScript .NET compiler can be had here, so this provider
// compiles nothing: each file it is given comes back with one error saying so.
using System;
using System.CodeDom.Compiler;

namespace Microsoft.JScript
{
    /// <summary>
    /// JScript .NET code provider stand-in
    /// </summary>
    public class JScriptCodeProvider : CodeDomProvider
    {
        /// <summary>
        /// Answers every file with one error, since there is no compiler to run
        /// </summary>
        public override CompilerResults CompileAssemblyFromFile( CompilerParameters options, params String[] fileNames )
        {
            CompilerResults cr = new CompilerResults( options.TempFiles );
            foreach( String strFileName in fileNames )
            {
                cr.Errors.Add( new CompilerError( strFileName, 0, 0, "JS0000", "No JScript .NET compiler is available here." ) );
            }
            return cr;
        }

        [Obsolete]
        public override ICodeGenerator CreateGenerator()
        {
            throw new NotSupportedException();
        }

        [Obsolete]
        public override ICodeCompiler CreateCompiler()
        {
            throw new NotSupportedException();
        }
    }
}
