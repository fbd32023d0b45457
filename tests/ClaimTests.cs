/*
 * Drives Form1's private timer handlers by reflection and checks the files moved, the balloon text
 * and the log rows written. Send writes a claim file into the outgoing folder and runs timer1_Tick
 * once, and timer2_Tick then fetches error lists and record details. All tests share one Fixture,
 * so Form1, log.mdb and the gateway's claims last from test to test. That is why each test uses
 * its own MA_LK values, which Rows then finds.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SendXML.Tests
{
    /// <summary>
    /// The collection gives every test the same Fixture, and parallel runs are off for the
    /// assembly.
    /// </summary>
    [Collection("SendXML")]
    public class ClaimTests
    {
        readonly Form1 form;

        public ClaimTests(Fixture fixture)
        {
            form = fixture.Form;
        }

        string Send(string name, params string[] tongHop)
        {
            string file = Fixture.ClaimFile(Bientoancuc.patchgoi, name, tongHop);
            Fixture.Call(form, "timer1_Tick");
            return file;
        }

        /// <summary>
        /// Reads the whole table and filters in memory; the tests' Single() then also asserts that
        /// no MA_LK was logged twice.
        /// </summary>
        static DataRow[] Rows(string maLk)
        {
            return new Log().LayDataTable("select * from log").Rows.Cast<DataRow>().Where(r => r["ma_lk"].ToString() == maLk).ToArray();
        }

        /// <summary>
        /// Reads the private notifyIcon1 field; the tests check timer1's messages here.
        /// </summary>
        string Balloon()
        {
            return ((NotifyIcon)Fixture.Field("notifyIcon1").GetValue(form)).BalloonTipText;
        }

        [Fact]
        public void Timer1_sends_moves_and_logs_each_claim_once()
        {
            // Both claims go in one upload. T1B has only a birth year, so the asserts below expect
            // the full date of T1A to be stored as 01/01/1980, the year 1975 as given, and one
            // maGD shared by both rows.
            Send("two.xml", Fixture.TongHop("T1A", "GD4797900000101", "Đỗ Văn E"), Fixture.TongHop("T1B", "GD4797900000102", "Vũ Thị G", "1975"));

            Assert.True(File.Exists(Path.Combine(Bientoancuc.patchsuscess, "two.xml")));
            DataRow first = Rows("T1A").Single();
            Assert.Equal("200", first["maKetQua"]);
            Assert.Equal("01/01/1980", first["ngay_sinh"]);
            // NGAY_VAO 202612010800 is stored as the date 2026-12-01 08:00.
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), first["ngay_vao"]);
            Assert.Equal("1975", Rows("T1B").Single()["ngay_sinh"]);
            Assert.Equal(first["maGD"], Rows("T1B").Single()["maGD"]);

            // This marks the transaction as checked with no errors. T1A is then resent, and it
            // must update its single row with a new maGD and the flags set back to 0 and 999.
            new Log().UpdateCheck(first["maGD"].ToString(), "1", ";", ";");
            Send("two.xml", Fixture.TongHop("T1A", "GD4797900000101", "Đỗ Văn E"));
            DataRow again = Rows("T1A").Single();
            Assert.NotEqual(first["maGD"], again["maGD"]);
            Assert.Equal(0L, Convert.ToInt64(again["trangthai_hs"]));
            Assert.Equal(999L, Convert.ToInt64(again["trang_thai"]));
        }

        [Fact]
        public void Timer1_leaves_or_refuses_what_it_cannot_send()
        {
            // A null gives a HOSO with only an XML2 entry. The file must stay in outgoing, and it
            // is deleted so that later ticks don't meet it again.
            string noXml1 = Send("noxml1.xml", (string)null);
            Assert.True(File.Exists(noXml1));
            Assert.StartsWith("Lỗi phân tích XML", Balloon());
            File.Delete(noXml1);

            // A file with no HOSO at all must end in the error folder.
            Send("nohoso.xml");
            Assert.True(File.Exists(Path.Combine(Bientoancuc.patcherror, "nohoso.xml")));

            // An upload that the gateway answers with 503 goes to the error folder with that code.
            Fixture.WithGateway(route => null, () => Send("down.xml", Fixture.TongHop("T1DOWN", "GD4797900000103", "Lý Văn D")));
            Assert.True(File.Exists(Path.Combine(Bientoancuc.patcherror, "down.xml")));
            Assert.Equal("503", Rows("T1DOWN").Single()["maKetQua"]);

            // An outgoing folder that doesn't exist makes timer1 report it. The finally restores
            // the folder so that later tests still send.
            string outgoing = Bientoancuc.patchgoi;
            Bientoancuc.patchgoi = Path.Combine(outgoing, "missing");
            try
            {
                Fixture.Call(form, "timer1_Tick");
                Assert.StartsWith("Không tìm thấy thư mục", Balloon());
            }
            finally
            {
                Bientoancuc.patchgoi = outgoing;
            }
        }

        [Fact]
        public void Timer2_stores_errors_record_code_and_status()
        {
            // The error list is the transaction's: one file each.
            Send("check-ok.xml", Fixture.TongHop("T2OK", "GD4797900000201", "Ngô Văn H"));
            // 120000 differs from 80000 + 20000 + 0, and 202611300900 comes before 202612010800,
            // so the expected results are two errors, ";TONGCHI;NGAY_RA;", loidulieu 2 and payment
            // 0. T2OK has no errors, so it expects status 1 and its T_BHTT of 80000 as payment.
            Send("check-bad.xml", Fixture.TongHop("T2BAD", "GD4797900000202", "Bùi Thị K", tongChi: "120000", ngayRa: "202611300900"));
            Fixture.Call(form, "timer2_Tick");

            DataRow ok = Rows("T2OK").Single(), bad = Rows("T2BAD").Single();
            Assert.Equal(";", ok["ma_loi"]);
            Assert.Equal(";TONGCHI;NGAY_RA;", bad["ma_loi"]);
            Assert.Contains("NGAY_RA trước NGAY_VAO", bad["mo_ta_loi"].ToString());
            Assert.StartsWith("HS", ok["ma_hs"].ToString());
            Assert.NotEqual(ok["ma_hs"], bad["ma_hs"]);
            Assert.Equal(1L, Convert.ToInt64(ok["trang_thai"]));
            Assert.Equal("80000", ok["thanhtoan"]);
            Assert.Equal("2", bad["loidulieu"]);
            Assert.Equal("0", bad["thanhtoan"]);

            // A record detail with a payment but no send status or error count keeps "0" for each.
            new Log().UpdateTTMaHS(ok["ma_hs"].ToString(), "999", null, null);
            Fixture.WithGateway(route => route == "api/egw/nhanHoSoKCBChiTiet" ? "{\"maKetQua\":\"200\",\"hoSoKCB\":{\"xml1\":{\"xuatToan\":50000}}}" : null,
                () => Fixture.Call(form, "timer2_Tick"));
            ok = Rows("T2OK").Single();
            Assert.Equal(0L, Convert.ToInt64(ok["trang_thai"]));
            Assert.Equal("0", ok["loidulieu"]);
            Assert.Equal("50000", ok["thanhtoan"]);
        }

        [Fact]
        public void Lookups_and_queries_answer_what_the_gateway_holds()
        {
            Send("queries.xml", Fixture.TongHop("Q1", "GD4000000000000", "Nguyễn Văn A"));
            // timer2 is run first so that the row has its ma_hs for the comparisons below.
            Fixture.Call(form, "timer2_Tick");
            DataRow row = Rows("Q1").Single();
            string today = DateTime.Now.ToString("yyyyMMdd");

            // button1's sample card, name and birth date
            KQNhanLichSuKCBBS history = form.NhanLichSuKCB2018("GD4000000000000", "Nguyễn Văn A", "19800101");
            Assert.Equal("200", history.maKetQua);
            Assert.Contains(history.dsLichSuKCB2018, h => h.maHoSo == row["ma_hs"].ToString() && h.ngayVao == "202612010800" && h.maCSKCB == "79001");
            Assert.Empty(form.NhanLichSuKCB2018("GD4000000000000", "Nguyễn Văn B", "19800101").dsLichSuKCB2018);

            // The card query adds gender, facility and a card validity range. Its result is also
            // expected in textBox1.
            KQNhanLichSuKCB595 history595 = form.NhanLichSuKCB595("GD4000000000000", "Nguyễn Văn A", "19800101", "1", "79001", "20261201", "20261231");
            Assert.Contains(history595.dsLichSuKCB2018, h => h.maHoSo == row["ma_hs"].ToString());
            Assert.Contains(row["ma_hs"].ToString(), ((TextBox)Fixture.Field("textBox1").GetValue(form)).Text);

            // Claims are stamped with the day they are received, so a range of today finds the
            // transaction and a range in January 2025 finds nothing.
            Assert.Contains(form.NhanKQTiepNhanHS4210(today, today).dsKQGuiHoSo, g => g.maGiaoDich == row["maGD"].ToString());
            Assert.Empty(form.NhanKQTiepNhanHS4210("20250101", "20250131").dsKQGuiHoSo);
            Assert.Contains(form.NhanChiTietHSNgay4210(today).dsHoSo, h => h.maHoSo == row["ma_hs"].ToString());
            Assert.Contains(row["ma_hs"].ToString(), form.NhanChiTietHSNgay4210Test(today));
        }
    }
}
