CREATE TABLE IF NOT EXISTS play_logs (
    log_id TEXT PRIMARY KEY,
    correlation_id TEXT,
    start_at TEXT NOT NULL,
    start_by TEXT NOT NULL,
    end_at TEXT,
    end_by TEXT,
    evt_sid TEXT,
    evt_eid TEXT,
    prog_id INTEGER,
    prog_name TEXT,
    proj_id INTEGER,
    proj_name TEXT,
    proj_type INTEGER,
    sche_exid TEXT,
    parent_id TEXT,
    media_id INTEGER,
    media_name TEXT,
    media_type INTEGER,
    media_info TEXT
);
CREATE TABLE IF NOT EXISTS event_data (
    id TEXT PRIMARY KEY,
    at TEXT NOT NULL,
    type TEXT NOT NULL,
    name TEXT NOT NULL,
    data TEXT
);
