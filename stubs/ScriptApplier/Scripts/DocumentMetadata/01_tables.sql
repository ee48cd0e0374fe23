-- SQL Server stand-in's schema (PostgreSQL dialect): tables of a company metadata schema.
CREATE TABLE IF NOT EXISTS documents (
  guid uuid PRIMARY KEY, type text, time_stamp text, file_name text, export_text text, key text);

-- References read from <Relation> elements, linked by spRelationDocs once the target is stored.
CREATE TABLE IF NOT EXISTS pendingrelations (
  guid uuid, related_guid uuid, PRIMARY KEY (guid, related_guid));

CREATE TABLE IF NOT EXISTS relations (
  guid uuid, related_guid uuid, PRIMARY KEY (guid, related_guid));

CREATE TABLE IF NOT EXISTS migradorlog (
  id bigserial PRIMARY KEY, guid_document text, error_message text, origen text, file_name text,
  logged_at timestamp DEFAULT now());

CREATE TABLE IF NOT EXISTS xmlcontrol (
  guid_process uuid PRIMARY KEY, total_docs int, created timestamp DEFAULT now());
