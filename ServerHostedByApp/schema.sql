-- The server's database: the version that must equal the version of the program's files, and the
-- mail queue that the email service sends from.
CREATE TABLE IF NOT EXISTS server_version (version varchar(32) NOT NULL);
DELETE FROM server_version;
INSERT INTO server_version (version) VALUES ('2.3.0.0');
CREATE TABLE IF NOT EXISTS mail_queue (
  id serial PRIMARY KEY,
  recipient varchar(256) NOT NULL,
  subject varchar(512) NOT NULL,
  body text NOT NULL
);
