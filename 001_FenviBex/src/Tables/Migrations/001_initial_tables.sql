CREATE TABLE IF NOT EXISTS table_schema_versions (
    version INT NOT NULL PRIMARY KEY,
    applied_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE IF NOT EXISTS tables (
    table_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    number VARCHAR(32) NOT NULL,
    name VARCHAR(120) NOT NULL,
    is_active TINYINT(1) NOT NULL DEFAULT 1,
    UNIQUE KEY ux_tables_number (number)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE IF NOT EXISTS waiters (
    waiter_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(160) NOT NULL,
    is_active TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE IF NOT EXISTS table_attendances (
    attendance_id CHAR(36) NOT NULL PRIMARY KEY,
    table_id BIGINT NOT NULL,
    active_table_id BIGINT NULL,
    status VARCHAR(20) NOT NULL,
    service_charge_percentage DECIMAL(5,2) NOT NULL,
    service_charge_removed TINYINT(1) NOT NULL DEFAULT 0,
    waiter_id BIGINT NULL,
    opened_by_id BIGINT NOT NULL,
    opened_by_name VARCHAR(160) NOT NULL,
    terminal_id VARCHAR(100) NOT NULL,
    last_waiter_name VARCHAR(160) NULL,
    opened_at DATETIME(6) NOT NULL,
    last_movement_at DATETIME(6) NOT NULL,
    closed_at DATETIME(6) NULL,
    UNIQUE KEY ux_table_attendances_active (active_table_id),
    KEY ix_table_attendances_table (table_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE IF NOT EXISTS table_attendance_items (
    item_id CHAR(36) NOT NULL PRIMARY KEY,
    attendance_id CHAR(36) NOT NULL,
    product_id INT NOT NULL,
    product_sync_uuid VARCHAR(64) NOT NULL,
    barcode VARCHAR(60) NOT NULL,
    name VARCHAR(200) NOT NULL,
    unit VARCHAR(10) NOT NULL,
    quantity DECIMAL(15,3) NOT NULL,
    unit_price DECIMAL(15,2) NOT NULL,
    discount DECIMAL(15,2) NOT NULL,
    notes VARCHAR(500) NULL,
    waiter_id BIGINT NULL,
    waiter_name VARCHAR(160) NULL,
    production_destinations VARCHAR(500) NOT NULL DEFAULT '',
    cancelled TINYINT(1) NOT NULL DEFAULT 0,
    cancel_reason VARCHAR(500) NULL,
    created_at DATETIME(6) NOT NULL,
    cancelled_at DATETIME(6) NULL,
    KEY ix_table_attendance_items_attendance (attendance_id, created_at)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE IF NOT EXISTS table_operations (
    operation_uuid CHAR(36) NOT NULL PRIMARY KEY,
    attendance_id CHAR(36) NOT NULL,
    operation_type VARCHAR(30) NOT NULL,
    operator_id BIGINT NOT NULL,
    operator_name VARCHAR(160) NOT NULL,
    terminal_id VARCHAR(100) NOT NULL,
    created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE IF NOT EXISTS table_closings (
    closing_id CHAR(36) NOT NULL PRIMARY KEY,
    attendance_id CHAR(36) NOT NULL,
    owner_terminal_id VARCHAR(100) NOT NULL,
    previous_status VARCHAR(20) NOT NULL,
    state VARCHAR(20) NOT NULL,
    sale_id VARCHAR(64) NULL,
    total DECIMAL(15,2) NOT NULL,
    created_at DATETIME(6) NOT NULL,
    updated_at DATETIME(6) NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE IF NOT EXISTS table_print_jobs (
    print_job_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    attendance_id CHAR(36) NOT NULL,
    job_type VARCHAR(20) NOT NULL,
    logical_destination VARCHAR(60) NOT NULL,
    payload_json TEXT NOT NULL,
    state VARCHAR(12) NOT NULL DEFAULT 'PENDING',
    attempts INT NOT NULL DEFAULT 0,
    created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    locked_at DATETIME(6) NULL,
    locked_terminal_id VARCHAR(100) NULL,
    physical_printer VARCHAR(255) NULL,
    last_error VARCHAR(1000) NULL,
    printed_at DATETIME(6) NULL,
    KEY ix_table_print_jobs_state (state, attempts, created_at)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

INSERT IGNORE INTO table_schema_versions (version) VALUES (1);
