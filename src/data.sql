-- data.mdb: the program's settings, read by Form1_Load. Make it with: sqlite3 data.mdb ".read data.sql"
create table config(config_id text primary key, config_value text);
insert into config values('User', '00000');
insert into config values('Password', '');
insert into config values('file_out0', 'C:\XML\Out');
insert into config values('file_error', 'C:\XML\Error');
insert into config values('file_success', 'C:\XML\Success');
insert into config values('url_gateway', 'https://egw.baohiemxahoi.gov.vn');
insert into config values('url_portal', 'https://giamdinh.baohiemxahoi.gov.vn');
