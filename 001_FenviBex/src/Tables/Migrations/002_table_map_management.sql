CREATE TABLE IF NOT EXISTS table_sectors (
    sector_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(60) NOT NULL,
    range_start INT NOT NULL,
    range_end INT NOT NULL,
    is_active TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

ALTER TABLE tables ADD COLUMN IF NOT EXISTS sector_id BIGINT NULL AFTER table_id;

INSERT IGNORE INTO table_schema_versions (version) VALUES (2);
