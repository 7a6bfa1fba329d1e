-- The table that EventProcessing_BL.UpdateFailFlag writes: one row per event, by its id.
CREATE TABLE IF NOT EXISTS EventProcessing (
    EventID TEXT PRIMARY KEY COLLATE NOCASE,
    IsFailed INTEGER NOT NULL DEFAULT 0,
    FailReason TEXT
);
