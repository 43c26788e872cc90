-- Schema of the gateway's database: the tables and columns that NorviLin's DBhandle uses.
CREATE DATABASE IF NOT EXISTS norritor301;
USE norritor301;

CREATE TABLE IF NOT EXISTS connect_plus_contr (
  id INT PRIMARY KEY AUTO_INCREMENT,
  ip VARCHAR(64) NOT NULL,
  ars_port INT NOT NULL,
  lrrp_port INT NOT NULL,
  sms_port INT NOT NULL,
  receive_lrrp_port INT NOT NULL,
  receive_sms_port INT NOT NULL
);

CREATE TABLE IF NOT EXISTS gateway (
  id INT PRIMARY KEY AUTO_INCREMENT,
  code BIGINT NOT NULL UNIQUE,
  contr_id INT NULL
);

CREATE TABLE IF NOT EXISTS unit (
  id INT PRIMARY KEY AUTO_INCREMENT,
  imei BIGINT NOT NULL,
  name VARCHAR(100) NOT NULL,
  reporting_seconds INT NOT NULL DEFAULT 60,
  gateway_id INT NULL,
  is_deactivated TINYINT(1) NOT NULL DEFAULT 0,
  is_deleted TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS last_position (
  unit_id INT PRIMARY KEY,
  is_on TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS alert_notification_type (
  id INT PRIMARY KEY AUTO_INCREMENT,
  call_notification TINYINT(1) NOT NULL DEFAULT 0,
  desktop TINYINT(1) NOT NULL DEFAULT 0,
  email TINYINT(1) NOT NULL DEFAULT 0,
  sms TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS alert_definition (
  id INT PRIMARY KEY AUTO_INCREMENT,
  class VARCHAR(100) NOT NULL,
  digitals_value INT NULL,
  name VARCHAR(100) NULL,
  digital_alert_description VARCHAR(255) NULL,
  max_speed_in_miles INT NULL,
  is_deactivated TINYINT(1) NOT NULL DEFAULT 0,
  notification_type_id INT NULL
);

CREATE TABLE IF NOT EXISTS unit_alert_definition (
  unit_alert_definitions_id INT NOT NULL,
  alert_definition_id INT NOT NULL,
  PRIMARY KEY (unit_alert_definitions_id, alert_definition_id)
);

CREATE TABLE IF NOT EXISTS alert_event (
  id INT PRIMARY KEY AUTO_INCREMENT,
  date_created DATETIME NOT NULL,
  alert_type_id INT NOT NULL,
  unit_id INT NOT NULL
);

CREATE TABLE IF NOT EXISTS contact (
  id INT PRIMARY KEY AUTO_INCREMENT,
  email VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS alert_definition_contact (
  alert_definition_recipients_id INT NOT NULL,
  contact_id INT NOT NULL,
  PRIMARY KEY (alert_definition_recipients_id, contact_id)
);

CREATE TABLE IF NOT EXISTS address (
  address_hash VARCHAR(64) PRIMARY KEY,
  address VARCHAR(255) NULL,
  gateway_id INT NULL,
  latitude DOUBLE NOT NULL,
  longitude DOUBLE NOT NULL
);

CREATE TABLE IF NOT EXISTS ars_message (
  id INT PRIMARY KEY AUTO_INCREMENT,
  message_time DATETIME NOT NULL,
  unit_id INT NOT NULL,
  is_on TINYINT(1) NOT NULL
);

-- A unit's latest registration is the state that LoadUnitInfo reads from last_position.
CREATE TRIGGER IF NOT EXISTS ars_message_last_position AFTER INSERT ON ars_message FOR EACH ROW
  INSERT INTO last_position (unit_id, is_on) VALUES (NEW.unit_id, NEW.is_on)
  ON DUPLICATE KEY UPDATE is_on = NEW.is_on;

-- Columns in the order of DBhandle's "INSERT into position_message values (...)".
CREATE TABLE IF NOT EXISTS position_message (
  message_time DATETIME NOT NULL,
  unit_id INT NOT NULL,
  address_hash VARCHAR(64) NULL,
  di INT NOT NULL DEFAULT 0,
  altitude INT NOT NULL DEFAULT 0,
  latitude DOUBLE NOT NULL,
  longitude DOUBLE NOT NULL,
  speed INT NOT NULL DEFAULT 0,
  PRIMARY KEY (message_time, unit_id)
);

CREATE TABLE IF NOT EXISTS gateway_status (
  id INT PRIMARY KEY AUTO_INCREMENT,
  date_created DATETIME NOT NULL,
  gateway_id INT NULL,
  is_connected INT NOT NULL,
  message VARCHAR(255) NULL
);

CREATE TABLE IF NOT EXISTS text_message (
  id INT UNSIGNED PRIMARY KEY AUTO_INCREMENT,
  message_content VARCHAR(255) NOT NULL,
  unit_id INT NOT NULL,
  date_created DATETIME NOT NULL,
  time_sent_or_received DATETIME NULL,
  message_type VARCHAR(3) NOT NULL,
  is_read TINYINT(1) NOT NULL DEFAULT 0,
  is_sent TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS poll (
  id INT PRIMARY KEY AUTO_INCREMENT,
  unit_id INT NOT NULL,
  date_created DATETIME NOT NULL,
  is_read TINYINT(1) NOT NULL DEFAULT 0,
  is_sent TINYINT(1) NOT NULL DEFAULT 0,
  responded TINYINT(1) NOT NULL DEFAULT 0,
  position_message_message_time DATETIME NULL,
  position_message_unit_id INT NULL
);

CREATE TABLE IF NOT EXISTS account (
  id INT PRIMARY KEY AUTO_INCREMENT,
  is_deactivated TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS account_gateway (
  account_gateways_id INT NOT NULL,
  gateway_id INT NOT NULL,
  PRIMARY KEY (account_gateways_id, gateway_id)
);

CREATE TABLE IF NOT EXISTS user (
  id INT PRIMARY KEY AUTO_INCREMENT,
  login VARCHAR(100) NOT NULL,
  password VARCHAR(255) NOT NULL,
  account_id INT NOT NULL
);
