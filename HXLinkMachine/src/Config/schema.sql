-- Tables of Domain/Domain.hbm.xml (PostgreSQL) and the vehicle statuses the code looks up by msg.
CREATE TABLE maps (id SERIAL PRIMARY KEY, mapcode VARCHAR(50));
CREATE TABLE lines (id SERIAL PRIMARY KEY, maps INT REFERENCES maps(id));
CREATE TABLE cars (id SERIAL PRIMARY KEY, carcode VARCHAR(50), ip VARCHAR(50), isuse INT NOT NULL DEFAULT 1,
    isonline INT NOT NULL DEFAULT 0, ismoving INT NOT NULL DEFAULT 0, msg VARCHAR(200));
CREATE TABLE carlines (carid INT NOT NULL REFERENCES cars(id), lineid INT NOT NULL REFERENCES lines(id));
CREATE TABLE carerror (id SERIAL PRIMARY KEY, errorcode VARCHAR(50), msg VARCHAR(200));
CREATE TABLE points (id SERIAL PRIMARY KEY, rfid VARCHAR(50), x REAL NOT NULL DEFAULT 0, y REAL NOT NULL DEFAULT 0);
CREATE TABLE carnowstatus (id SERIAL PRIMARY KEY, carid INT REFERENCES cars(id), errorcode INT REFERENCES carerror(id),
    rfidid INT REFERENCES points(id));
CREATE TABLE releasecar (id SERIAL PRIMARY KEY, carid INT NOT NULL, ismoving INT NOT NULL, errorid INT NOT NULL,
    pointid INT NOT NULL DEFAULT 0, msg VARCHAR(200), createtime VARCHAR(19));
CREATE TABLE fightcar (id SERIAL PRIMARY KEY, onecarid INT NOT NULL, pointid INT NOT NULL, releaseid INT NOT NULL DEFAULT 0);
CREATE TABLE exclusion (id SERIAL PRIMARY KEY, nowpointid INT NOT NULL, otherpointid INT NOT NULL);
CREATE TABLE carsort (id SERIAL PRIMARY KEY, carid INT NOT NULL);
CREATE TABLE agvtask (id SERIAL PRIMARY KEY, carcode VARCHAR(50), taskcode VARCHAR(50), flag INT NOT NULL DEFAULT 0,
    callagv INT NOT NULL DEFAULT 0, createtime VARCHAR(19), isroll INT NOT NULL DEFAULT 0, targetpointid INT NOT NULL DEFAULT 0,
    startpointid INT NOT NULL DEFAULT 0, userid INT NOT NULL DEFAULT 0, materialid INT NOT NULL DEFAULT 0, startrfid VARCHAR(50));
CREATE TABLE agvtasklog (id SERIAL PRIMARY KEY, carcode VARCHAR(50), taskcode VARCHAR(50), flag INT NOT NULL,
    callagv INT NOT NULL, createtime VARCHAR(19), targetpointid INT NOT NULL, startpointid INT NOT NULL, userid INT NOT NULL,
    materialid INT NOT NULL, endtime VARCHAR(19));
CREATE TABLE runningtask (id SERIAL PRIMARY KEY, taskid INT NOT NULL, orderid INT NOT NULL, rfid VARCHAR(50), tasktype INT NOT NULL DEFAULT 0);
CREATE TABLE materials (id SERIAL PRIMARY KEY, materialnumber VARCHAR(50));
CREATE TABLE agvtaskprepare (id SERIAL PRIMARY KEY, carcode VARCHAR(50), material INT REFERENCES materials(id),
    startrfid VARCHAR(50), targetrfid VARCHAR(50));

INSERT INTO carerror (errorcode, msg) VALUES ('0', '正常'), ('1', '网络掉线'), ('2', '拥堵异常'), ('3', '脱轨');
