using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DalbeTra.Ipc
{
    public sealed class PipeListener
    {
        private const string PipenamePrefix = "DalbeTra_";

        public PipeListener(string pipeName)
        {
            PipeName = pipeName;
        }

        public static PipeListener Create()
        {
            string userName = TerminalServices.GetProcessOwner(Process.GetCurrentProcess());
            // Without an owner that can be found, no listener is made and callers get null.
            if(userName == null)
                return null;

            return new PipeListener(PipenamePrefix + userName);
        }

        public string PipeName { get; }
        public event Action<string> CommandReceived;

        private NamedPipeServerStream CreatePipe()
        {
            SecurityIdentifier currentUser;
            using(WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                currentUser = identity.User;
            }

            var pipeSecurity = new PipeSecurity();
            // The single access rule gives the current user's SID read, write, attribute,
            // permission-read and new-instance rights.
            pipeSecurity.SetAccessRule(new PipeAccessRule(
                currentUser,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes |
                PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes |
                PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.CreateNewInstance |
                PipeAccessRights.ReadPermissions, AccessControlType.Allow));

            // The pipe is inbound only and in byte mode, allows up to 10 server instances, is
            // asynchronous, and uses 10000-byte in and out buffers.
            return new NamedPipeServerStream(PipeName,
                PipeDirection.In,
                10,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                10000,
                10000,
                pipeSecurity);
        }

        public void StartListening()
        {
            try
            {
                NamedPipeServerStream pipeServer = CreatePipe();

                pipeServer.BeginWaitForConnection(PipeCallback, pipeServer);
            }
            catch(Exception)
            {
            }
        }

        private void PipeCallback(IAsyncResult ar)
        {
            var pipeServer = (NamedPipeServerStream)ar.AsyncState;
            pipeServer.EndWaitForConnection(ar);
            StartListening();

            using(var streamReader = new StreamReader(pipeServer))
            {
                string line;
                // ReadLine returns null when the client closes its end. Disposing the reader then
                // closes this pipe instance.
                while((line = streamReader.ReadLine()) != null)
                {
                    CommandReceived?.Invoke(line);
                }
            }
        }
    }
}
