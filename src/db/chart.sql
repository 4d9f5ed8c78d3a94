-- chart.mdb: downloaded prices (SQLite file behind the OleDb stand-in)
CREATE TABLE PRICE_MAINTENANCE (
    four_price_update_time TEXT
);
INSERT INTO PRICE_MAINTENANCE VALUES ('2026/11/30 00:00:00');

-- data_flag: '0' delete the stock's data, '1' download it again (see DPfStockDownload)
CREATE TABLE STOCK_M (
    stock_code TEXT PRIMARY KEY,
    data_flag TEXT,
    download_flag TEXT
);
INSERT INTO STOCK_M (stock_code) VALUES ('1301');
INSERT INTO STOCK_M (stock_code) VALUES ('6758');
INSERT INTO STOCK_M (stock_code) VALUES ('7203');
INSERT INTO STOCK_M (stock_code) VALUES ('9984');

CREATE TABLE FOUR_PRICE (
    stock_code TEXT,
    price_date TEXT,
    open_price REAL,
    high_price REAL,
    low_price REAL,
    close_price REAL,
    volume INTEGER,
    PRIMARY KEY (stock_code, price_date)
);
