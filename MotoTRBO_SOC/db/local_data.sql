-- Rows for a local run and the tests: a gateway whose id equals its code (config.ini's [GATEWAY]
-- id), two units, the account and login that own the gateway, its Connect Plus controller, and a
-- speed alert on unit 1234 whose notification mails sender@localhost.
USE norritor301;
INSERT IGNORE INTO connect_plus_contr (id, ip, ars_port, lrrp_port, sms_port, receive_lrrp_port, receive_sms_port)
  VALUES (1, '127.0.0.1', 4005, 4001, 4007, 4002, 4008);
INSERT IGNORE INTO gateway (id, code, contr_id) VALUES (10001, 10001, 1);
INSERT IGNORE INTO unit (id, imei, name, reporting_seconds, gateway_id) VALUES
  (1, 1234, 'Radio 1234', 30, 10001),
  (2, 1235, 'Radio 1235', 30, 10001);
INSERT IGNORE INTO account (id, is_deactivated) VALUES (1, 0);
INSERT IGNORE INTO account_gateway (account_gateways_id, gateway_id) VALUES (1, 10001);
INSERT IGNORE INTO user (id, login, password, account_id) VALUES (1, 'operator', 'operator', 1);
INSERT IGNORE INTO alert_notification_type (id, email) VALUES (1, 1);
INSERT IGNORE INTO alert_definition (id, class, name, digital_alert_description, max_speed_in_miles, notification_type_id)
  VALUES (1, 'norritor.SpeedAlertDefinition', 'Speeding', 'Faster than 50', 50, 1);
INSERT IGNORE INTO unit_alert_definition (unit_alert_definitions_id, alert_definition_id) VALUES (1, 1);
INSERT IGNORE INTO contact (id, email) VALUES (1, 'sender@localhost');
INSERT IGNORE INTO alert_definition_contact (alert_definition_recipients_id, contact_id) VALUES (1, 1);
