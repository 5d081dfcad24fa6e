CREATE DATABASE IF NOT EXISTS pcg;
CREATE USER IF NOT EXISTS 'pcg'@'localhost' IDENTIFIED BY '<DB_PASSWORD>';
GRANT ALL PRIVILEGES ON pcg.* TO 'pcg'@'localhost';

CREATE TABLE IF NOT EXISTS pcg.user (
    id INT AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(64) NOT NULL UNIQUE,
    nickname VARCHAR(64) NOT NULL UNIQUE,
    password VARCHAR(255) NOT NULL,
    gold_amount INT NOT NULL,
    is_admin BOOLEAN NOT NULL DEFAULT 0
);

DELIMITER //
CREATE OR REPLACE PROCEDURE pcg.add_coins(IN user_id INT, IN amount INT)
BEGIN
    UPDATE pcg.user SET gold_amount = gold_amount + amount WHERE id = user_id;
    SELECT * FROM pcg.user WHERE id = user_id;
END//

CREATE OR REPLACE PROCEDURE pcg.set_default(IN user_id INT, IN amount INT)
BEGIN
    UPDATE pcg.user SET gold_amount = amount WHERE id = user_id;
    SELECT * FROM pcg.user WHERE id = user_id;
END//
DELIMITER ;
