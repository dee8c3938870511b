-- Baza AppStore a inlocuitorului, doar coloanele pe care le cer interogarile din src/.
CREATE TABLE conturi (
    name_login TEXT COLLATE NOCASE,
    flag_service_account INTEGER,
    deleted INTEGER,
    sid BLOB
);

-- versiune fara tip, ca sql_variant: un rand tine versiunea bazei (int), celelalte versiuni de fisier (text).
CREATE TABLE app_versions (
    application_name TEXT COLLATE NOCASE,
    versiune,
    file_buffer BLOB,
    extensie TEXT COLLATE NOCASE,
    culture TEXT COLLATE NOCASE,
    fileversion TEXT
);
