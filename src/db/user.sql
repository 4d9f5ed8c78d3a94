-- user.mdb: settings and server addresses (SQLite file behind the OleDb stand-in)
CREATE TABLE ESTABLISHMENT (
    id INTEGER PRIMARY KEY,
    user_id TEXT,
    user_pw TEXT,
    chart_down_flag TEXT,
    chart_down_time TEXT,
    chart_down_notice_flag TEXT,
    chart_down_check_flag TEXT,
    chart_down_last_date TEXT,
    compact_last_date TEXT
);
INSERT INTO ESTABLISHMENT (id) VALUES (0);

-- server_type: 0 data gateway, 1 login URL, 4 download list server, 5 download data server
-- A login URL without a scheme is reached over https; the stand-in server on this machine is plain http.
CREATE TABLE IP_M (
    ip_adress TEXT,
    server_type TEXT,
    delete_time INTEGER
);
INSERT INTO IP_M (ip_adress, server_type) VALUES ('127.0.0.1:8650', '0');
INSERT INTO IP_M (ip_adress, server_type) VALUES ('http://127.0.0.1:8650/login', '1');
INSERT INTO IP_M (ip_adress, server_type) VALUES ('127.0.0.1:8650/list', '4');
INSERT INTO IP_M (ip_adress, server_type) VALUES ('127.0.0.1:8650/data', '5');
