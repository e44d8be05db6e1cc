using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Resources;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using Microsoft.CSharp;
using Microsoft.VisualBasic;
using Microsoft.JScript;


namespace ManagedAppContainer
{
    /// <summary>
    /// The abstract managementing component class
    /// </summary>
    public abstract class Proxy : MarshalByRefObject
    {
        /// <summary>
	    /// The method execution function
	    /// </summary>
        public abstract void Execute(byte[] strEntityBody, Hashtable mapEnvironment, ref byte[] strRequestParameterAndOutput);
        /// <summary>
        /// Returning null gives the proxy an infinite lease. The remote object in the script's
        /// domain is therefore not collected between requests, only when its domain is unloaded.
        /// </summary>
        public override Object InitializeLifetimeService()

        {
            // Return null to indicate that the proxy 
            // should live forever.
            return null;
        }
    }

    /// <summary>
    /// The controller class of compilation and execution
    /// </summary>
    public sealed class Controller
    {
        // temporary folder
        private String strTmpPath;
        // Exclusive control of mapScriptPath ReaderWriterLock
        private ReaderWriterLock rwlMapScriptPath;
        // File cache area
        private Hashtable mapScriptPath;
        // Language compiler instance
        private CodeDomProvider providerCSharp;
        private CodeDomProvider providerVisualBasic;
        private CodeDomProvider providerJScript;
        // Assembly file name
        private readonly String thisAssemblyFileName = Path.GetFileName(Assembly.GetExecutingAssembly().CodeBase);
        // Assembly list under the GAC control
        private ArrayList listAssemblyDllNameInGAC;

        /// <summary>
        /// Constructor
        /// </summary>
        public Controller()
		{
            // Acquisition of the temporary folder path
            strTmpPath = Path.GetTempPath();
            // Object generation
            rwlMapScriptPath = new ReaderWriterLock();
            mapScriptPath = new Hashtable();
            providerCSharp = new Microsoft.CSharp.CSharpCodeProvider();
            providerVisualBasic = new Microsoft.VisualBasic.VBCodeProvider();
            providerJScript = new Microsoft.JScript.JScriptCodeProvider();
            listAssemblyDllNameInGAC = new ArrayList();


		}

        /// <summary>
        /// Search the folder path in the assemblies
        /// </summary>
        private void CollectAssemblies( String dir, ArrayList asms )
        {
            // Folders of native images and of unrelated product installs are skipped along with
            // everything beneath them, since the return comes before the recursion.
            if( dir.IndexOf( "NativeImages" ) != -1
                || dir.IndexOf( "VisualStudio" ) != -1 
                || dir.IndexOf( "CompactFramework" ) != -1 
                )
            {
                return;
            }
            // Search the folder path in the dll files
            String[] dllPaths = Directory.GetFiles( dir, "*.dll" );
            for( int i=0; i<dllPaths.Length; i++ )
            {
                // Only System* and Microsoft* libraries are kept. Native images, resource
                // satellites and wrapper or thunk libraries are left out of the reference list.
                if( 
                    ( dllPaths[i].IndexOf( "\\System" ) != -1 
                    || dllPaths[i].IndexOf( "\\Microsoft" ) != -1
                    )&& dllPaths[i].IndexOf( "\\Microsoft.DirectX" ) == -1
                    && dllPaths[i].IndexOf( "NativeImages" ) == -1
                    && dllPaths[i].IndexOf( ".ni.dll" ) == -1
                    && dllPaths[i].IndexOf( "VisualStudio" ) == -1
                    && dllPaths[i].IndexOf( ".Thunk.dll" ) == -1
                    && dllPaths[i].IndexOf( ".Wrapper.dll" ) == -1
                    && dllPaths[i].IndexOf( ".Resources.dll" ) == -1
                    && dllPaths[i].IndexOf( ".resources.dll" ) == -1
                    )
                {
                    // Refer those files
                    Assembly asm = null;
                    // A file that cannot be loaded as an assembly is skipped, so one bad file does
                    // not stop the scan.
                    try
                    {
                        asm = Assembly.LoadFrom( dllPaths[i] );
                        if( asm != null )
                        {
                            asms.Add( asm );
                        }
                    }
                    catch( Exception )
                    {
                    }
                }
            }
            // Recursion of the folder
            String [] subdirPaths = Directory.GetDirectories( dir );
            for( int j=0; j<subdirPaths.Length; j++ )
            {
                CollectAssemblies( subdirPaths[j], asms );
            }
		}

        /// <summary>
        /// So, it is omitted except for the folder path containing the target assembly
        /// </summary>
        private void CollectTargetAssemblies( String dir, ArrayList asms, ArrayList target )
        {
            if( dir.IndexOf( "NativeImages" ) != -1 )
            {
                return;
            }
            // Search the folder path in the dll files
            String[] dllPaths = Directory.GetFiles( dir, "*.dll" );
            for( int i=0; i<dllPaths.Length; i++ )
            {
                if( dllPaths[i].IndexOf( "NativeImages" ) == -1
                    && dllPaths[i].IndexOf( ".ni.dll" ) == -1
                    )
                {
                    // Refer those files
                    ArrayList listTemp = new ArrayList();
                    // Names are compared with file name only, case sensitive, for example
                    // "System.Xml.dll".
                    foreach( String s in target )
                    {
                        if( s == Path.GetFileName( dllPaths[i] ) )
                        {
                            Assembly asm = null;
                            try
                            {
                                asm = Assembly.LoadFrom( dllPaths[i] );
                                if( asm != null )
                                {
                                    asms.Add( asm );
                                    listTemp.Add( s );
                                }
                            }
                            catch( Exception )
                            {
                            }
                        }
                    }
                    // Found names are removed after the loop because an ArrayList cannot change
                    // while it is enumerated. Removing them also means each name is loaded at most
                    // once, from the first folder where it is found.
                    foreach( String s in listTemp )
                    {
                        target.Remove( s );
                    }
                }
            }
            // Recursion of the folder
            String [] subdirPaths = Directory.GetDirectories( dir );
            for( int j=0; j<subdirPaths.Length; j++ )
            {
                CollectTargetAssemblies( subdirPaths[j], asms, target );
            }
        }

        /// <summary>
        /// Initialize the linkage of the assembly
        /// </summary>
        public void Initialize(String asmlist)
		{
            // Search the folder path which consists of the assembly 
            String assemblyRootPath = Environment.SystemDirectory;
            // The path is cut at the last backslash and \assembly is appended. For example,
            // C:\Windows\system32 becomes C:\Windows\assembly.
            assemblyRootPath = assemblyRootPath.Substring( 0, assemblyRootPath.LastIndexOf( "\\" ) );
            assemblyRootPath += "\\assembly";

            // Search the above path in the assembly:subfolder group
            ArrayList asmlistTemp = new ArrayList();

            // If it is a blank character sequence, all assemblie are refered
            if( asmlist.Length == 0 )
            {

                try
                {
                    this.CollectAssemblies( assemblyRootPath, asmlistTemp );
                }
                catch( Exception )
                {
                    // If the scan fails, for example on an unreadable folder, Initialize leaves
                    // the reference list empty and scripts compile with only this host's assembly.
                    return;
                }

                // Get the character string of CLR execution folder path
                String strRuntimePath =  RuntimeEnvironment.GetRuntimeDirectory();
                foreach( Assembly asm in asmlistTemp )
                {
                    // Only assemblies that also exist in the CLR execution folder
                    if( File.Exists( String.Format( 
                            "{0}{1}.dll", 
                            strRuntimePath , 
                            asm.GetName().Name ) ) )
                    {
                        // Only the bare file name is stored, so the compiler resolves each
                        // reference from its own runtime folder.
                        listAssemblyDllNameInGAC.Add( String.Format( 
                            "{0}.dll", 
                            asm.GetName().Name ) );
                    }
                }
            }
            // ArrayList replied
            else
            {
                ArrayList usablelist = new ArrayList();
                // Separate character string
                foreach( String s in asmlist.Split(',') )
                {
                    // Blank items are dropped. For example, "System.Xml, ,System.Data" yields
                    // System.Xml.dll and System.Data.dll.
                    if( s.Trim()!="" )
                    {
                        usablelist.Add( String.Format( "{0}.dll", s.Trim() ) );
                    }
                }

                try
                {
                    this.CollectTargetAssemblies( assemblyRootPath, asmlistTemp, usablelist );
                }
                catch( Exception )
                {
                    return;
                }

                String strRuntimePath =  RuntimeEnvironment.GetRuntimeDirectory();
                foreach( Assembly asm in asmlistTemp )
                {
                    // Only assemblies that also exist in the CLR execution folder
                    if( File.Exists( String.Format( 
                        "{0}{1}.dll", 
                        strRuntimePath , 
                        asm.GetName().Name ) ) )
                    {
                        listAssemblyDllNameInGAC.Add( String.Format( 
                            "{0}.dll", 
                            asm.GetName().Name ) );
                    }
                }
            }
		}

        /// <summary>
        /// Execution interface
        /// </summary>
        public void Execute(
            ref int nReturnValue, 
            int nLanguage, 
            String strScriptPath, 
            byte[] strEntityBody, 
            byte[] strIPAddress, 
            ref byte[] strRequestParameterAndOutput
            )
        {
            // lock cache area
            rwlMapScriptPath.AcquireReaderLock( Timeout.Infinite );
            try
            {
                if( mapScriptPath.ContainsKey( strScriptPath ) )
                {
                    Object  objdesc = mapScriptPath[strScriptPath];
                    // If it is doing now of the compile
                    if( objdesc == null )
                    {
                        // File check
                        if( !File.Exists( strScriptPath ) || nLanguage == 3 )
                        {
                            // ReleaseLock below releases every lock this thread holds, including
                            // the writer lock gained by upgrading, so no matching downgrade is
                            // needed.
                            rwlMapScriptPath.UpgradeToWriterLock( Timeout.Infinite );
                            mapScriptPath.Remove( strScriptPath );
                            rwlMapScriptPath.ReleaseLock();
                            nReturnValue = 3;
                            return;
                        }
                        // It returns the judgment and the compilation of the intermediary
                        rwlMapScriptPath.ReleaseLock();
                        nReturnValue = 1;
                    }
                    else
                    {
                        AssemblyDescriptor desc = (AssemblyDescriptor) objdesc;
                        
                        // File check
                        if( !File.Exists( strScriptPath ) )
                        {
                            rwlMapScriptPath.UpgradeToWriterLock( Timeout.Infinite );
                            desc.Unload();
                            mapScriptPath.Remove( strScriptPath );
                            rwlMapScriptPath.ReleaseLock();
                            nReturnValue = 3;
                            return;
                        }

                        ///////////////////////////////////
                        // Perform assembly was executed
                        if( nLanguage == 3 )
                        {
                            // A changed assembly is reloaded under the writer lock, and the time is
                            // checked again there, since another request may have reloaded it
                            DateTime lastWriteTime = File.GetLastWriteTime( strScriptPath );
                            if( lastWriteTime.CompareTo( desc.modification ) > 0 )
                            {
                                rwlMapScriptPath.UpgradeToWriterLock( Timeout.Infinite );
                            }
                            // Assembly was changed
                            if( lastWriteTime.CompareTo( desc.modification ) > 0 )
                            {
                                // AppDomain stop
                                desc.Unload();
                                // Re-create AppDomain
                                try
                                {
                                    desc.SetNewAppDomain( strScriptPath, CreateFullyQualifiedTypeNameFromPath( strScriptPath ) );
                                }
                                catch( Exception e )
                                {
                                    desc.Unload();
                                    mapScriptPath.Remove( strScriptPath );
                                    rwlMapScriptPath.ReleaseLock();
                                    strRequestParameterAndOutput = System.Text.Encoding.UTF8.GetBytes( e.Message );
                                    nReturnValue = 2;
                                    return;
                                }
                                // The update of content management
                                desc.modification = File.GetLastWriteTime( strScriptPath );
                            }
                            // Proxy acquisition class
                            Proxy proxy = desc.client;
                            // unlock cache area
                            rwlMapScriptPath.ReleaseLock();
                            // Execution of the Execute method
                            try
                            {
                                Hashtable mapEnvironment = new Hashtable();
                                // REMOTE_ADDR carries the caller address as the raw bytes
                                // received, not as a string.
                                mapEnvironment.Add( "REMOTE_ADDR", strIPAddress );
                                proxy.Execute( strEntityBody, mapEnvironment, ref strRequestParameterAndOutput );
                            }
                            catch( Exception e )
                            {
                                nReturnValue = 2;
                                strRequestParameterAndOutput = System.Text.Encoding.UTF8.GetBytes( e.Message );
                            }
                        }
                        else
                        {
                            // The source was changed
                            if( File.GetLastWriteTime( strScriptPath ).CompareTo( desc.modification ) > 0 )
                            {
                                // Under the writer lock the null placeholder marks the rebuild as
                                // pending, so later requests answer 1 rather than queue a build of
                                // their own. A request that finds it marked already queues none.
                                rwlMapScriptPath.UpgradeToWriterLock( Timeout.Infinite );
                                bool bQueue = mapScriptPath[strScriptPath] == objdesc;
                                if( bQueue )
                                {
                                    desc.Unload();
                                    mapScriptPath[strScriptPath] = null;
                                }
                                // It returns its effect is various since the cache was carried out, and the judgment
                                rwlMapScriptPath.ReleaseLock();
                                nReturnValue = 1;
                                // Start of the compilation
                                if( bQueue )
                                {
                                    ThreadPool.QueueUserWorkItem( new WaitCallback( CallbackCompileScript ), new CompileScriptState( this, nLanguage, strScriptPath ) );
                                }
                            }
                            else
                            {
                                // In the case of the compilation error The compilation error existence confirmation
                                if( desc.strError != null )
                                {
                                    // Error contents acquisition
                                    strRequestParameterAndOutput = Encoding.UTF8.GetBytes( desc.strError );
                                    rwlMapScriptPath.ReleaseLock();
                                    nReturnValue = 2;
                                    return;
                                }
                                // Proxy acquisition class
                                Proxy proxy = desc.client;
                                // unlock cache area
                                rwlMapScriptPath.ReleaseLock();
                                // Execution of the Execute method
                                try
                                {
                                    Hashtable mapEnvironment = new Hashtable();
                                    mapEnvironment.Add( "REMOTE_ADDR", strIPAddress );
                                    proxy.Execute( strEntityBody, mapEnvironment, ref strRequestParameterAndOutput );
                                }
                                catch( Exception e )
                                {
                                    nReturnValue = 2;
                                    strRequestParameterAndOutput = System.Text.Encoding.UTF8.GetBytes( e.Message );
                                }
                            }
                        }
                    }
                }
                else
                {
                    ////////////////////////////
                    // There was not when Cache
                    // lock cache area
                    rwlMapScriptPath.UpgradeToWriterLock( Timeout.Infinite );
                    if( mapScriptPath.ContainsKey( strScriptPath ) )
                    {
                        ////////////////////////////////////
                        // Registered in the cache meanwhile
                        // Perform assembly was executed
                        if( nLanguage == 3 )
                        {
                            Object  objdesc = mapScriptPath[strScriptPath];
                            // If it is doing now of the compile
                            if( objdesc == null )
                            {
                                // A null here means a script compile is pending under this path,
                                // but the request treats it as a library. The entry is dropped and
                                // 3 is returned.
                                mapScriptPath.Remove( strScriptPath );
                                rwlMapScriptPath.ReleaseLock();
                                // The appropriation file was deleted in the meantime?
                                nReturnValue = 3;
                                return;
                            }
                            
                            AssemblyDescriptor desc = (AssemblyDescriptor) objdesc;
                            
                            // File check
                            if( !File.Exists( strScriptPath ) )
                            {
                                rwlMapScriptPath.UpgradeToWriterLock( Timeout.Infinite );
                                desc.Unload();
                                mapScriptPath.Remove( strScriptPath );
                                rwlMapScriptPath.ReleaseLock();
                                nReturnValue = 3;
                                return;
                            }
                            
                            // Assembly was changed
                            if( File.GetLastWriteTime( strScriptPath ).CompareTo( desc.modification ) > 0 )
                            {
                                // AppDomain stop
                                desc.Unload();
                                // Re-create AppDomain
                                try
                                {
                                    desc.SetNewAppDomain( strScriptPath, CreateFullyQualifiedTypeNameFromPath( strScriptPath ) );
                                }
                                catch( Exception e )
                                {
                                    desc.Unload();
                                    mapScriptPath.Remove( strScriptPath );
                                    rwlMapScriptPath.ReleaseLock();
                                    strRequestParameterAndOutput = System.Text.Encoding.UTF8.GetBytes( e.Message );
                                    nReturnValue = 2;
                                    return;
                                }
                                // The update of content management
                                desc.modification = File.GetLastWriteTime( strScriptPath );
                            }
                            // Proxy acquisition class
                            Proxy proxy = desc.client;
                            // unlock cache area
                            rwlMapScriptPath.ReleaseLock();
                            // Execution of the Execute method
                            try
                            {
                                Hashtable mapEnvironment = new Hashtable();
                                mapEnvironment.Add( "REMOTE_ADDR", strIPAddress );
                                proxy.Execute( strEntityBody, mapEnvironment, ref strRequestParameterAndOutput );
                            }
                            catch( Exception e )
                            {
                                nReturnValue = 2;
                                strRequestParameterAndOutput = System.Text.Encoding.UTF8.GetBytes( e.Message );
                            }
                        }
                        else
                        {
                            // In order to control a case of the False return value delicately
                            // It returns the judgment and the compilation of the intermediary
                            rwlMapScriptPath.ReleaseLock();
                            nReturnValue = 1;
                        }
                    }
                    else
                    {
                        /////////////////////////////////
                        // Not registered in cache
                        // File existence check
                        if( !File.Exists( strScriptPath ) 
                            || ( File.GetAttributes( strScriptPath ) & FileAttributes.Hidden ) 
                                == FileAttributes.Hidden )
                        {
                            // unlock cache area
                            rwlMapScriptPath.ReleaseLock();
                            nReturnValue = 3;
                            return;
                        }
                        // The null placeholder is stored first, so concurrent requests for the
                        // same path see a pending compile rather than queuing their own.
                        mapScriptPath.Add( strScriptPath, null );
                        // Perform assembly was executed
                        if( nLanguage == 3 )
                        {
                            Object  objdesc = mapScriptPath[strScriptPath];
                            // If it is doing now of the compile
                            if( objdesc == null )
                            {
                                objdesc = new AssemblyDescriptor();
                                mapScriptPath[strScriptPath] = objdesc;
                            }

                            AssemblyDescriptor desc = (AssemblyDescriptor) objdesc;
                            
                            // Compile error cleaning
                            desc.strError = null;
                            // AppDomain being executed stop
                            desc.Unload();
                            // The update of content management
                            desc.modification = File.GetLastWriteTime( strScriptPath );
                            // AppDomain was recovered and new required new AppDomain
                            try
                            {
                                // On failure the entry is removed, so the next request starts over
                                // with a fresh load.
                                desc.SetNewAppDomain( strScriptPath, CreateFullyQualifiedTypeNameFromPath( strScriptPath ) );
                            }
                            catch( Exception e )
                            {
                                desc.Unload();
                                mapScriptPath.Remove( strScriptPath );
                                rwlMapScriptPath.ReleaseLock();
                                strRequestParameterAndOutput = System.Text.Encoding.UTF8.GetBytes( e.Message );
                                nReturnValue = 2;
                                return;
                            }
                            
                            // Proxy acquisition class
                            Proxy proxy = desc.client;
                            // unlock cache area
                            rwlMapScriptPath.ReleaseLock();
                            // Execution of the Execute method
                            try
                            {
                                Hashtable mapEnvironment = new Hashtable();
                                mapEnvironment.Add( "REMOTE_ADDR", strIPAddress );
                                proxy.Execute( strEntityBody, mapEnvironment, ref strRequestParameterAndOutput );
                            }
                            catch( Exception e )
                            {
                                nReturnValue = 2;
                                strRequestParameterAndOutput = System.Text.Encoding.UTF8.GetBytes( e.Message );
                            }
                        }
						// Script was executed
						else
						{
                            // In order to control a case of the False return value delicately
                            // It returns the judgment and the compilation of the intermediary
                            rwlMapScriptPath.ReleaseLock();
                            nReturnValue = 1;
                            // Start of the compilation
                            ThreadPool.QueueUserWorkItem( new WaitCallback( CallbackCompileScript ), new CompileScriptState( this, nLanguage, strScriptPath ) );
						}
					}
				}
			}
			catch( Exception e )
			{
                rwlMapScriptPath.ReleaseLock();
				nReturnValue = 2;
				// Unexpected failures return the message followed by the stack trace, as UTF-8
				// text.
				String strBuf = e.Message;
				strBuf += "\nStack Trace:\n";
				strBuf += e.StackTrace;
				strRequestParameterAndOutput = System.Text.Encoding.UTF8.GetBytes( strBuf );
			}
		}

        /// <summary>
        /// Perform compilation
        /// </summary>
        private void CompileScript(int nLanguage, String strScriptPath)
        {
            // Runs on a pool thread and takes the writer lock for the whole compile, so every
            // request for any script waits until it finishes. This keeps readers from seeing a
            // half-built descriptor.
            rwlMapScriptPath.AcquireWriterLock( Timeout.Infinite );
            try
            {
                // Ability of the search key to be made
                if( !mapScriptPath.ContainsKey( strScriptPath ) )
                {
                    rwlMapScriptPath.ReleaseLock();
                    return;
                }
                // A null value is the placeholder Execute stores while a compile is pending. It is
                // replaced here by a real descriptor, which later requests see as compiled or
                // failed.
                Object obj = mapScriptPath[strScriptPath];
                if( obj == null )
                {
                    obj = new AssemblyDescriptor();
                    mapScriptPath[strScriptPath] = obj;
                }
                AssemblyDescriptor desc = (AssemblyDescriptor) obj;
                // Compile error cleaning
                desc.strError = null;
                // Stop of AppDomain under execution
                desc.Unload();
                //The update of content management
                desc.modification = File.GetLastWriteTime( strScriptPath );

                // Decision of the compiler instance
                CodeDomProvider provider = null;
                // nLanguage 0 is C#, 1 is Visual Basic and 2 is JScript. Any other value falls
                // back to C#. Execute never sends 3 here, because 3 means a ready-made library.
                switch( nLanguage )
                {
                case 0:
                    provider = providerCSharp;
                    break;
                case 1:
                    provider = providerVisualBasic;
                    break;
                case 2:
                    provider = providerJScript;
                    break;
                default:
                    provider = providerCSharp;
                    break;
                }

                // Setting of the CompilerParameters instance
                CompilerParameters cp = new CompilerParameters();
                // Make not generate on memory
                cp.GenerateInMemory = false;
                // You assume dll and do not output exe
                cp.GenerateExecutable = false;
                // Decition of the file name of the stock destination
                String strAssemblyPath = Path.ChangeExtension( strScriptPath, "dll" );
                
                // Delete of previous file
                if( File.Exists( strAssemblyPath ) )
                {
                    try
                    {
                        File.Delete( strAssemblyPath );
                    }
                    catch( Exception e )
                    {
                        // The old library can't be replaced, so the failure is kept like a
                        // compile error and nothing is built
                        desc.strError = e.Message;
                        rwlMapScriptPath.ReleaseLock();
                        return;
                    }
                }

                // Setting of the file name of the output
                StringBuilder sb = new StringBuilder( strTmpPath );
                // The compiler writes to a unique name in the temp folder, so two compiles never
                // share an output file. The result only reaches its final path after a successful
                // build.
                sb.Append( "MAC" + Guid.NewGuid().ToString() + ".dll" );
                String tmpAssemblyPath = sb.ToString();
                cp.OutputAssembly = tmpAssemblyPath;
                // Set the assembly file name in the reference destination
                cp.ReferencedAssemblies.Add( thisAssemblyFileName );

                // Set the assembly of GAC control in the reference destination
                foreach( String s in listAssemblyDllNameInGAC )
                {
                    cp.ReferencedAssemblies.Add( s );
                }

                // Compile processing
                CompilerResults cr = provider.CompileAssemblyFromFile( cp, strScriptPath );
                // In the case of the compile error
                if( cr.Errors.HasErrors )
                {
                    StringBuilder strBuf = new StringBuilder();

                    // Compile errors into desc.strError It keeps
                    foreach( CompilerError err in cr.Errors )
                    {
                        // Each compiler error becomes one line, for example "Ln 12 Col 5: ;
                        // expected". The text is returned to callers with code 2 until the source
                        // changes.
                        strBuf.Append( String.Format( "Ln {0:d} Col {1:d}: {2}\n", err.Line, err.Column, err.ErrorText ) );
                    }
                    desc.strError = strBuf.ToString();

                    // unlock cache area
                    rwlMapScriptPath.ReleaseLock();
                    return;
                }
                // In the case of the normal completion
                else
                {
                    // Compile error cleaning
                    desc.strError = null;
                    // Initialization of Proxy acquisition instance
                    desc.client = null;
                    // Reconstruct
                    try
                    {
                        // After the hidden attribute was given to the file, it was renamed
                        File.SetAttributes( tmpAssemblyPath, FileAttributes.Hidden );
                        File.Move( tmpAssemblyPath, strAssemblyPath );
                        // New AppDomain creation
                        desc.SetNewAppDomain( strAssemblyPath, CreateFullyQualifiedTypeNameFromPath( strScriptPath ) );
                    }
                    catch( Exception e )
                    {
                        // A load failure is kept like a compile error, so later requests get the
                        // message without retrying until the file changes.
                        desc.strError = e.Message;
                        desc.Unload();
                    }

                    // unlock cache area
                    rwlMapScriptPath.ReleaseLock();
                }
            }
            catch( Exception e )
            {
                // The failure, such as a compiler that can't be started, is kept like a compile
                // error, so later requests get its message until the file changes
                AssemblyDescriptor desc = mapScriptPath[strScriptPath] as AssemblyDescriptor;
                if( desc != null )
                {
                    desc.strError = e.Message;
                }
                // unlock cache area
                rwlMapScriptPath.ReleaseLock();
            }
        }

        /// <summary>
        /// As for the thread pool, the API to call
        /// </summary>
        private static void CallbackCompileScript(Object obj)
        {
            CompileScriptState css = (CompileScriptState) obj;
            css.controller.CompileScript( css.nLanguage, css.strScriptPath );
        }

        /// <summary>
        /// Input of CompileScript method information
        /// </summary>
        private class CompileScriptState
        {
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="cc">Controller class</param>
            /// <param name="n">Language identifier</param>
            /// <param name="s">Script path</param>
            public CompileScriptState( Controller cc, int n, String s )
            {
                controller = cc;
                nLanguage = n;
                strScriptPath = s;
            }

            public Controller   controller;
            public int          nLanguage;
            public String       strScriptPath;
        }

        /// <summary>
        /// As for the above-mentioned argument, fully qualified type name was set
        /// </summary>
        private static String CreateFullyQualifiedTypeNameFromPath( String strScriptPath )
        {
            // Builds "Name.Name" from the file name, so Foo.cs expects a class Foo inside
            // namespace Foo.
            StringBuilder sb = new StringBuilder( Path.GetFileNameWithoutExtension( strScriptPath ) );
            String strFileName = sb.ToString();
            sb.Append( "." );
            sb.Append( strFileName );
            return sb.ToString();
        }
	}

    /// <summary>
    /// Assembly description
    /// </summary>
    public class AssemblyDescriptor
    {
        // constructor
        public AssemblyDescriptor()
        {
            strError = null;
            client = null;
            appDomain = null;
        }

        /// <summary>
        /// Unload of AppDomain
        /// </summary>
        public void Unload()
        {
            try
            {
                // A failed unload is ignored. client is cleared regardless, so the descriptor
                // never keeps a proxy into a domain it no longer tracks.
                if( appDomain != null )
                {
                    AppDomain.Unload( appDomain );
                    appDomain = null;
                }
            }
            catch(Exception)
            {}

            client = null;
        }

        /// <summary>
        /// Create AppDomain
        /// </summary>
        public void SetNewAppDomain( String strAssemblyPath, String strFullyQualifiedTypeName )
        {
            // Configuration
            AppDomainSetup info = new AppDomainSetup();
            // A new AppDomainSetup has no private bin path, so this sets it to ";" plus the
            // library's folder. Libraries next to the script can then be resolved in the new
            // domain.
            info.PrivateBinPath = info.PrivateBinPath 
                                  + ";" 
                                  + Path.GetDirectoryName( strAssemblyPath );

            // Creation
            appDomain = AppDomain.CreateDomain( "MAC" + Guid.NewGuid().ToString(), null, info );
            // Acquisition of the Proxy instance
            client = (Proxy)appDomain.CreateInstanceFromAndUnwrap( strAssemblyPath, strFullyQualifiedTypeName );
        }

        /// <summary>
        /// modification is the write time of the file when it was last compiled or loaded. A newer
        /// write time on disk triggers a rebuild.
        /// </summary>
        public DateTime modification;
        /// <summary>
        /// strError is non-null when the last compile or load failed. Its text is what callers
        /// receive.
        /// </summary>
        public String strError;
        public Proxy client;
        public AppDomain appDomain;
    }
}
