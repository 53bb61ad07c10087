/*
 * Represents one peripheral by topology, MAC address and serial number, along with the version
 * strings read from it and one flag per version category that marks it for update. The version
 * fields start null and are filled all at once by AddVer. IsUpdateClear resets every flag, after
 * which callers set the ones they need.
 */
namespace R4180LkUpdateWzd.Models
{
    public class PeripheralRow
    {
        private string _Dps1090Ver;
        private bool _IsUpdateMcuVer;


        /// <summary>
        /// The version passed in is stored as AtdmVer, not ZipVer; ZipVer and the other versions
        /// stay null until AddVer.
        /// </summary>
        public PeripheralRow(string aTopology, string aMacAdd, string aVersion,string aSerialNo)
        {
            Topology = aTopology;
            MacAdd = aMacAdd;
            SerialNo = aSerialNo;
            AtdmVer = aVersion;
            IsUpdateZipVer = false;
            IsUpdateMcuVer = false;
            IsUpdateDps1090Ver = false;
            IsUpdateFpgaVer = false;
            IsUpdateDsp195_1Ver = false;
            IsUpdateDsp195_2Ver = false;
        }
        public string Topology { get; set; }
        public string MacAdd { get; set; }
        public string SerialNo { get; set; }
        public string AtdmVer { get; set; }
        public string ZipVer { get; set; }
        public string McuVer { get; set; }
        public string Dps1090Ver
        {
            get
            {
                return _Dps1090Ver;
            }
            set
            {
                // A null or empty value is only logged; it is still stored.
                if (string.IsNullOrEmpty(value))
                {
                    Log.GetInstance().Out($"Dps1090Ver is NULL", Log.Level.Debug);
                }
                _Dps1090Ver = value;
            }
        }
        public string FpgaVer { get; set; }
        public string Dsp195_1Ver { get; set; }
        public string Dsp195_2Ver { get; set; }
        public bool IsUpdateZipVer { get; set; }
        public bool IsUpdateMcuVer
        {
            get
            {
                return _IsUpdateMcuVer;
            }
            set
            {
                // Setting true logs the McuVer held at that moment, so the log shows which version
                // is to be replaced.
                if (value)
                { Log.GetInstance().Out($"[{McuVer}]isUpdate", Log.Level.Debug); }
                _IsUpdateMcuVer = value;
            }
 
        }
        public bool IsUpdateDps1090Ver { get; set; }
        public bool IsUpdateFpgaVer { get; set; }
        public bool IsUpdateDsp195_1Ver { get; set; }
        public bool IsUpdateDsp195_2Ver { get; set; }
        /// <summary>
        /// All six versions are overwritten together, nulls included, so a partial report clears
        /// the fields it does not carry.
        /// </summary>
        public void AddVer(string aZipVer, string aMcuVer, string aDps1090Ver, string aFpgaVer, string aDsp195_1Ver, string aDsp195_2Ver)
        {
            ZipVer = aZipVer;
            McuVer = aMcuVer;
            Dps1090Ver = aDps1090Ver;
            FpgaVer = aFpgaVer;
            Dsp195_1Ver = aDsp195_1Ver;
            Dsp195_2Ver = aDsp195_2Ver;
        }
        public void IsUpdateClear()
        {
            IsUpdateZipVer = false;
            IsUpdateMcuVer = false;
            IsUpdateDps1090Ver = false;
            IsUpdateFpgaVer = false;
            IsUpdateDsp195_1Ver = false;
            IsUpdateDsp195_2Ver = false;
        }
    }
}
