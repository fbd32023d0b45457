-- log.mdb: one row per claim. Make it with: sqlite3 log.mdb ".read log.sql"
create table log(
  ma_lk text, ma_bn text, ho_ten text, ngay_sinh text, gioi_tinh text, ma_the text,
  ma_dkbd text, gt_the_tu text, gt_the_den text,
  ngay_vao datetime, ngay_ra datetime, ngay_ttoan datetime,
  thang_qt text, nam_qt text, t_tongchi text, t_bhtt text, t_bncct text, t_bntt text,
  maKetQua text, maGD text, path text, ngay_gui datetime,
  trangthai_hs integer, trang_thai integer,
  ma_hs text, ma_loi text, mo_ta_loi text, loidulieu text, thanhtoan text
);
