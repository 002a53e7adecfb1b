create table ip_number (ip varchar(15) primary key, number integer)
