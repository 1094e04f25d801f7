/*
 * Exception for a remote path that WMI could not find. It keeps the host address and the path as
 * properties beside the formatted message, and the second constructor also chains the underlying
 * exception.
 */
using System;

namespace LorreTro.Migration.HyperV.WmiTools.Exceptions
{
    public class RemotePathNotAvailableException: System.Exception
    {
        public string Address { get; private set; }
        public string Path { get; private set; }
        
        public RemotePathNotAvailableException(string address, string path) : base(string.Format("Path {0} on {1} does not exist.", path, address))
        {
            Address = address;
            Path = path;
        }

        public RemotePathNotAvailableException(string address, string path, Exception inner)
            : base(string.Format("Path {0} on {1} does not exist.", path, address), inner)
        {
            Address = address;
            Path = path;
        }
    }
}
