-- Stand-in for FireSec's (Rubezh) own PostgreSQL database: only the event table and the columns that ElreVo reads.
CREATE TABLE events (
    id SERIAL PRIMARY KEY,
    event_time TIMESTAMP NOT NULL DEFAULT now(),
    code VARCHAR(32),
    description VARCHAR(255),
    zone_id INTEGER,
    device_name VARCHAR(255)
);
