using System;
using System.Collections;
using System.Text;

namespace Hello
{
    /// <summary>
    /// A C# script: greets the caller with the body, REMOTE_ADDR and parameters it was handed
    /// </summary>
    public class Hello : ManagedAppContainer.Proxy
    {
        public override void Execute( byte[] strEntityBody, Hashtable mapEnvironment, ref byte[] strRequestParameterAndOutput )
        {
            String strBody = Encoding.UTF8.GetString( strEntityBody );
            String strAddress = Encoding.UTF8.GetString( (byte[]) mapEnvironment["REMOTE_ADDR"] );
            String strParameters = Encoding.UTF8.GetString( strRequestParameterAndOutput );
            strRequestParameterAndOutput = Encoding.UTF8.GetBytes(
                String.Format( "Hello from C#: body={0} from={1} parameters={2}", strBody, strAddress, strParameters ) );
        }
    }
}
