namespace SendXML
{
    /// <summary>
    /// Settings shared by the whole program (biến toàn cục). Form1_Load fills them from the
    /// config table of data.mdb, after the two database paths are set.
    /// </summary>
    public static class Bientoancuc
    {
        // data.mdb (config) and log.mdb (one row per claim)
        public static string patch;
        public static string patchlog;
        // The facility's account on the gateway; its first five characters are the facility code.
        public static string User;
        public static string Pasword;
        // Outgoing folder, and where sent files are moved by result.
        public static string patchgoi;
        public static string patcherror;
        public static string patchsuscess;
        // Base addresses of the insurance gateway and of the portal.
        public static string urlgateway;
        public static string urlportal;
    }
}
