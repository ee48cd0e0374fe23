-- SQL Server stand-in's schema (PostgreSQL dialect): a company content schema.
CREATE TABLE IF NOT EXISTS contents (
  guid_document uuid PRIMARY KEY, file_name text, content bytea, document_type text, time_stamp text);

CREATE OR REPLACE FUNCTION spInsContent(GuidDocument uuid, FileName text DEFAULT NULL, Content bytea DEFAULT NULL,
  DocumentType text DEFAULT NULL, "timestamp" text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
  INSERT INTO contents VALUES ($1, $2, $3, $4, $5)
  ON CONFLICT (guid_document) DO UPDATE SET file_name = EXCLUDED.file_name, content = EXCLUDED.content,
    document_type = EXCLUDED.document_type, time_stamp = EXCLUDED.time_stamp;
$$;
