/*
 * Reads and updates log.mdb, one row per claim, through Connect.ThucThi, whose '?' marks take the
 * arguments in order. InserLog adds a row already waiting on both checks, and UpdateSend rewrites
 * the send fields of a row found by ma_lk. UpdateCheck stores an error list for every row of one
 * transaction (maGD), UpdateMaHS links a row to its gateway record code, and UpdateTTMaHS then
 * stores that record's status by ma_hs.
 */
using System;

namespace SendXML
{
    /// <summary>
    /// log.mdb: one row per claim, found by ma_lk, and followed by timer2 through trangthai_hs
    /// (0: waits for its error list, 1: checked) and trang_thai (999: waits for its status).
    /// </summary>
    public class Log : Connect
    {
        /// <summary>
        /// The path is read when the Log is built, so Bientoancuc.patchlog must be set first; a Log
        /// built earlier keeps the old path.
        /// </summary>
        public Log() : base(Bientoancuc.patchlog)
        {
        }

        public int InserLog(string ma_lk, string ma_bn, string ho_ten, string ngay_sinh, string gioi_tinh, string ma_the, string ma_dkbd, string gt_the_tu, string gt_the_den, DateTime ngay_vao, DateTime ngay_ra, DateTime ngay_ttoan, string thang_qt, string nam_qt, string t_tongchi, string t_bhtt, string t_bncct, string t_bntt, string maKetQua, string maGD, string path, DateTime ngay_gui)
        {
            // The 22 values fill the 22 '?' marks in column order. The flags are fixed at 0 and
            // 999, so every new row waits for both its error list and its status; the result is
            // the number of rows added.
            return ThucThi("insert into log(ma_lk,ma_bn,ho_ten,ngay_sinh,gioi_tinh,ma_the,ma_dkbd,gt_the_tu,gt_the_den,ngay_vao,ngay_ra,ngay_ttoan,thang_qt,nam_qt,t_tongchi,t_bhtt,t_bncct,t_bntt,maKetQua,maGD,path,ngay_gui,trangthai_hs,trang_thai) values(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,0,999)",
                ma_lk, ma_bn, ho_ten, ngay_sinh, gioi_tinh, ma_the, ma_dkbd, gt_the_tu, gt_the_den, ngay_vao, ngay_ra, ngay_ttoan, thang_qt, nam_qt, t_tongchi, t_bhtt, t_bncct, t_bntt, maKetQua, maGD, path, ngay_gui);
        }

        public int UpdateSend(string maGD, int trangthai_hs, int trang_thai, string maKetQua, string ma_lk, string path, DateTime ngay_gui)
        {
            // The values follow the order of the SET list, with ma_lk last for the WHERE, so a
            // change to either order must be made in both.
            return ThucThi("update log set maGD=?,trangthai_hs=?,trang_thai=?,maKetQua=?,path=?,ngay_gui=? where ma_lk=?",
                maGD, trangthai_hs, trang_thai, maKetQua, path, ngay_gui, ma_lk);
        }

        public int UpdateCheck(string maGD, string trangthai_hs, string ma_loi, string mo_ta_loi)
        {
            // This is keyed by maGD, not ma_lk, so one call marks every claim uploaded in the same
            // file.
            return ThucThi("update log set trangthai_hs=?,ma_loi=?,mo_ta_loi=? where maGD=?", trangthai_hs, ma_loi, mo_ta_loi, maGD);
        }

        public int UpdateMaHS(string ma_hs, string ma_lk)
        {
            return ThucThi("update log set ma_hs=? where ma_lk=?", ma_hs, ma_lk);
        }

        public int UpdateTTMaHS(string ma_hs, string tinhtranggui, string loidulieu, string thanhtoan)
        {
            // The status goes into trang_thai; a null argument is stored as NULL.
            return ThucThi("update log set trang_thai=?,loidulieu=?,thanhtoan=? where ma_hs=?", tinhtranggui, loidulieu, thanhtoan, ma_hs);
        }
    }
}
