CREATE TABLE IF NOT EXISTS quotes (
    quote_id VARCHAR(36) NOT NULL PRIMARY KEY,
    quote_number BIGINT NOT NULL,
    branch_id BIGINT NOT NULL,
    status VARCHAR(20) NOT NULL,
    revision BIGINT NOT NULL,
    customer_id BIGINT NULL,
    customer_name VARCHAR(160) NOT NULL DEFAULT '',
    customer_document VARCHAR(20) NOT NULL DEFAULT '',
    customer_phone VARCHAR(30) NOT NULL DEFAULT '',
    customer_email VARCHAR(160) NOT NULL DEFAULT '',
    seller_id BIGINT NULL,
    seller_name VARCHAR(160) NOT NULL DEFAULT '',
    operator_id BIGINT NOT NULL,
    operator_name VARCHAR(160) NOT NULL,
    terminal_id VARCHAR(100) NOT NULL,
    valid_until DATE NULL,
    notes TEXT NOT NULL DEFAULT '',
    subtotal DECIMAL(15,2) NOT NULL,
    discount_total DECIMAL(15,2) NOT NULL,
    surcharge_total DECIMAL(15,2) NOT NULL DEFAULT 0,
    total DECIMAL(15,2) NOT NULL,
    converted_sale_id VARCHAR(64) NULL,
    converted_sale_number BIGINT NULL,
    conversion_owner_terminal VARCHAR(100) NULL,
    conversion_expires_at DATETIME(6) NULL,
    converted_at DATETIME(6) NULL,
    cancelled_at DATETIME(6) NULL,
    created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    updated_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6) ON UPDATE CURRENT_TIMESTAMP(6),
    UNIQUE KEY ux_quotes_number (branch_id, quote_number),
    KEY ix_quotes_branch_updated (branch_id, updated_at)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE IF NOT EXISTS quote_items (
    item_id VARCHAR(36) NOT NULL PRIMARY KEY,
    quote_id VARCHAR(36) NOT NULL,
    line_number INT NOT NULL,
    product_id BIGINT NULL,
    product_sync_uuid VARCHAR(64) NOT NULL DEFAULT '',
    product_code VARCHAR(60) NOT NULL,
    barcode VARCHAR(60) NOT NULL,
    product_name VARCHAR(200) NOT NULL,
    unit VARCHAR(10) NOT NULL,
    quantity DECIMAL(15,3) NOT NULL,
    unit_price DECIMAL(15,2) NOT NULL,
    discount_amount DECIMAL(15,2) NOT NULL,
    total DECIMAL(15,2) NOT NULL,
    KEY ix_quote_items_quote (quote_id, line_number)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE IF NOT EXISTS quote_sequences (
    sequence_key VARCHAR(60) NOT NULL PRIMARY KEY,
    next_number BIGINT NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE IF NOT EXISTS quote_outbox (
    quote_id VARCHAR(36) NOT NULL PRIMARY KEY,
    revision BIGINT NOT NULL,
    confirmed_at DATETIME(6) NULL,
    available_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    updated_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6) ON UPDATE CURRENT_TIMESTAMP(6),
    attempts INT NOT NULL DEFAULT 0,
    last_error VARCHAR(1000) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

CREATE TABLE IF NOT EXISTS quote_operations (
    operation_uuid VARCHAR(36) NOT NULL PRIMARY KEY,
    quote_id VARCHAR(36) NOT NULL,
    operation_type VARCHAR(20) NOT NULL,
    operator_id BIGINT NOT NULL,
    operator_name VARCHAR(160) NOT NULL,
    terminal_id VARCHAR(100) NOT NULL,
    created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci
