// Stand-in for Windows' UPnP COM library (UPNPLib): the devices a search returned.
using System.Collections;
using System.Collections.Generic;

namespace UPNPLib
{
    public class UPnPDevices : IEnumerable<UPnPDevice>
    {
        private readonly List<UPnPDevice> _devices = new List<UPnPDevice>();

        internal void Add(UPnPDevice aDevice)
        {
            _devices.Add(aDevice);
        }

        public IEnumerator<UPnPDevice> GetEnumerator()
        {
            return _devices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
