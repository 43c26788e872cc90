-- A gateway for a local run: its id equals its code (config.ini's [GATEWAY] id), two units.
USE norritor301;
INSERT IGNORE INTO gateway (id, code) VALUES (10001, 10001);
INSERT IGNORE INTO unit (id, imei, name, reporting_seconds, gateway_id) VALUES
  (1, 1234, 'Radio 1234', 30, 10001),
  (2, 1235, 'Radio 1235', 30, 10001);
