-- SQL Server stand-in's schema (PostgreSQL dialect): procedures of a company metadata schema.
CREATE OR REPLACE FUNCTION spInsUpdDocument(pXmlFile text, pDeleteDocument bigint DEFAULT 0,
  pSobreEscribe bigint DEFAULT 0, fileName text DEFAULT NULL)
RETURNS TABLE("Result" int) LANGUAGE plpgsql AS $$
DECLARE x xml; g uuid; m text := '//*[local-name()="Metadata"][1]/@';
BEGIN
  -- Drop a BOM and the XML declaration (its encoding must not conflict with the database's).
  x := xmlparse(DOCUMENT regexp_replace(pXmlFile, '^\uFEFF?\s*(<\?xml[^>]*\?>)?', ''));
  g := (xpath(m || 'GuidDocument', x))[1]::text::uuid;
  IF g IS NULL THEN
    RETURN QUERY SELECT 3;
    RETURN;
  END IF;
  INSERT INTO documents VALUES (g, (xpath(m || 'Type', x))[1]::text, (xpath(m || 'TimeStamp', x))[1]::text,
    coalesce(fileName, (xpath('//*[local-name()="SourceFile"]/@Value', x))[1]::text),
    pXmlFile, (xpath(m || 'Key', x))[1]::text)
  ON CONFLICT (guid) DO UPDATE SET type = EXCLUDED.type, time_stamp = EXCLUDED.time_stamp,
    file_name = EXCLUDED.file_name, export_text = EXCLUDED.export_text, key = EXCLUDED.key;
  DELETE FROM pendingrelations WHERE guid = g;
  INSERT INTO pendingrelations
    SELECT g, r::text::uuid FROM unnest(xpath('//*[local-name()="Relation"]/@GuidDocument', x)) r
  ON CONFLICT DO NOTHING;
  RETURN QUERY SELECT 2;
EXCEPTION WHEN OTHERS THEN
  RETURN QUERY SELECT 3;
END $$;

CREATE OR REPLACE FUNCTION spInsMigradorLog(GuidDocument text DEFAULT NULL, ErrorMessage text DEFAULT NULL,
  Origen text DEFAULT NULL, FileName text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
  INSERT INTO migradorlog (guid_document, error_message, origen, file_name) VALUES ($1, $2, $3, $4);
$$;

CREATE OR REPLACE FUNCTION spInsXmlControl(GuidProcess uuid, TotalDocs int DEFAULT 0)
RETURNS void LANGUAGE sql AS $$
  INSERT INTO xmlcontrol (guid_process, total_docs) VALUES ($1, $2)
  ON CONFLICT (guid_process) DO UPDATE SET total_docs = EXCLUDED.total_docs, created = now();
$$;

CREATE OR REPLACE FUNCTION spRelationDocs()
RETURNS void LANGUAGE sql AS $$
  INSERT INTO relations SELECT p.guid, p.related_guid FROM pendingrelations p
    JOIN documents d ON d.guid = p.related_guid
  ON CONFLICT DO NOTHING;
$$;

CREATE OR REPLACE FUNCTION spGetCertificates()
RETURNS TABLE("GuidDocument" uuid, "Key" text) LANGUAGE sql AS $$
  SELECT guid, key FROM documents WHERE upper(type) = 'CERTIFICATE' AND key <> '';
$$;

CREATE OR REPLACE FUNCTION spUpdKeyCertificate(pGuid uuid, pKey text)
RETURNS void LANGUAGE sql AS $$
  UPDATE documents SET key = $2 WHERE guid = $1;
$$;
