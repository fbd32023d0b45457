using System.Collections.Generic;

namespace SendXML
{
    // Requests and results of the insurance gateway and the portal, with the members that Form1
    // reads or sets. Json.NET matches the names without regard to case.

    public class ApiKey
    {
        public string access_token { get; set; }
        public string id_token { get; set; }
    }

    public class KQPhienLamViec
    {
        public ApiKey APIKey { get; set; }
    }

    public class KQGuiHS
    {
        public string maKetQua { get; set; }
        public string maGiaoDich { get; set; }
    }

    public class ApiTheBHYT2018
    {
        public string maThe { get; set; }
        public string hoTen { get; set; }
        public string ngaySinh { get; set; }
    }

    public class ApiTheBHYT595 : ApiTheBHYT2018
    {
        public string gioiTinh { get; set; }
        public string maCSKCB { get; set; }
        public string ngayBD { get; set; }
        public string ngayKT { get; set; }
    }

    /// <summary>
    /// One claim that the gateway holds: its record code, facility and admission time
    /// (yyyyMMddHHmm).
    /// </summary>
    public class DsLichSuKCB2018
    {
        public string maHoSo { get; set; }
        public string maCSKCB { get; set; }
        public string ngayVao { get; set; }
    }

    public class KQNhanLichSuKCBBS
    {
        public string maKetQua { get; set; }
        public List<DsLichSuKCB2018> dsLichSuKCB2018 { get; set; }
    }

    // The same endpoint as KQNhanLichSuKCBBS answers the 595 query.
    public class KQNhanLichSuKCB595 : KQNhanLichSuKCBBS
    {
    }

    public class Xml1
    {
        public int? Tinhtranggui { get; set; }
        public int? Loidulieu { get; set; }
        public decimal? Xuattoan { get; set; }
    }

    public class HoSoKCB
    {
        public Xml1 xml1 { get; set; }
    }

    public class NhanChiTietHSKCB
    {
        public string maKetQua { get; set; }
        public HoSoKCB hoSoKCB { get; set; }
    }

    public class EmptyRequest
    {
    }

    // Transactions received over a date range, each with its result code.
    public class DsKQGuiHosoNgay2018
    {
        public string maKetQua { get; set; }
        public List<KQGuiHS> dsKQGuiHoSo { get; set; }
    }

    // Claims received on one day.
    public class NhanChiTietHSNgay4210
    {
        public string maKetQua { get; set; }
        public List<DsLichSuKCB2018> dsHoSo { get; set; }
    }

    public class DsLoi
    {
        public string maLoi { get; set; }
        public string moTaLoi { get; set; }
    }

    public class NhanChiTietLoiHS4210
    {
        public string maKetQua { get; set; }
        public List<DsLoi> dsLoi { get; set; }
    }

    /// <summary>
    /// The facility's portal sign-in as InsurancePortal.Info gives it: user and pass encrypted
    /// under the key encry.
    /// </summary>
    public class CaptchaResul
    {
        public string user { get; set; }
        public string pass { get; set; }
        public string encry { get; set; }
    }
}
