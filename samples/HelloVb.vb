Imports System
Imports System.Collections
Imports System.Text

Namespace HelloVb
    ''' <summary>
    ''' A Visual Basic script: greets the caller with the body, REMOTE_ADDR and parameters it was handed
    ''' </summary>
    Public Class HelloVb
        Inherits ManagedAppContainer.Proxy

        Public Overrides Sub Execute(strEntityBody As Byte(), mapEnvironment As Hashtable, ByRef strRequestParameterAndOutput As Byte())
            Dim strBody As String = Encoding.UTF8.GetString(strEntityBody)
            Dim strAddress As String = Encoding.UTF8.GetString(CType(mapEnvironment("REMOTE_ADDR"), Byte()))
            Dim strParameters As String = Encoding.UTF8.GetString(strRequestParameterAndOutput)
            strRequestParameterAndOutput = Encoding.UTF8.GetBytes(
                String.Format("Hello from Visual Basic: body={0} from={1} parameters={2}", strBody, strAddress, strParameters))
        End Sub
    End Class
End Namespace
