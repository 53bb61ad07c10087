// Stand-in for Windows' UPnP COM library (UPNPLib): one device found by a search.
namespace UPNPLib
{
    public class UPnPDevice
    {
        public string ModelName { get; internal set; }

        public string PresentationURL { get; internal set; }
    }
}
