/*
 * Three exception types that carry only a message: the client throws two when sending unconnected
 * or after a failed send, and the server throws one when its name is taken.
 */
using System;


namespace Genie.Pipes
{

    public class ServerDisconnectedException : Exception
    {
        public ServerDisconnectedException(String message)
            : base(message)
        {
        }
    }

    public class NotConnectedException : Exception
    {
        public NotConnectedException(String message)
            : base(message)
        {
        }
    }

    public class DuplicateServerException : Exception
    {
        public DuplicateServerException(String message)
            : base(message)
        {
        }
    }
}
