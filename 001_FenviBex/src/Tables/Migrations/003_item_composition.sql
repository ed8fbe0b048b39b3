ALTER TABLE table_attendance_items ADD COLUMN IF NOT EXISTS composition_json TEXT NULL AFTER production_destinations;

INSERT IGNORE INTO table_schema_versions (version) VALUES (3);
