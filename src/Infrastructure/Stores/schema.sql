-- Tables of the add-on in PostgreSQL; run on first use of the database, safe to run again.
CREATE TABLE IF NOT EXISTS olm_credentials (
    provider_id text PRIMARY KEY,
    is_enabled boolean NOT NULL,
    values_json jsonb NOT NULL,
    last_validated timestamptz NULL,
    validation_failed boolean NOT NULL DEFAULT false,
    validation_error text NULL
);

CREATE TABLE IF NOT EXISTS olm_routing_rules (
    id uuid PRIMARY KEY,
    sort_order int NOT NULL,
    label text NULL,
    source_language text NULL,
    target_language text NULL,
    provider_id text NOT NULL,
    is_enabled boolean NOT NULL
);

CREATE TABLE IF NOT EXISTS olm_jobs (
    job_id uuid PRIMARY KEY,
    job_name text NULL,
    created_by text NOT NULL,
    created_at timestamptz NOT NULL,
    source_language text NOT NULL,
    target_language text NOT NULL,
    provider_source_language text NULL,
    provider_target_language text NULL,
    status text NOT NULL,
    total_items int NOT NULL,
    completed_items int NOT NULL DEFAULT 0,
    failed_items int NOT NULL DEFAULT 0,
    cached_items int NOT NULL DEFAULT 0,
    hangfire_job_id text NULL
);

CREATE TABLE IF NOT EXISTS olm_job_items (
    item_id uuid PRIMARY KEY,
    job_id uuid NOT NULL REFERENCES olm_jobs (job_id) ON DELETE CASCADE,
    position int NOT NULL,
    content_id int NOT NULL,
    content_guid uuid NOT NULL,
    item_name text NULL,
    publish_state text NULL,
    assigned_provider_id text NULL,
    actual_provider_id text NULL,
    translate_name boolean NOT NULL,
    translate_slug boolean NOT NULL,
    status text NOT NULL,
    error_detail text NULL
);

CREATE TABLE IF NOT EXISTS olm_translation_memory (
    content_guid uuid NOT NULL,
    target_language text NOT NULL,
    source_hash text NOT NULL,
    translations_json jsonb NOT NULL,
    updated_at timestamptz NOT NULL,
    PRIMARY KEY (content_guid, target_language)
);

CREATE TABLE IF NOT EXISTS olm_projects (
    id uuid PRIMARY KEY,
    name text NOT NULL,
    status text NOT NULL,
    created_by text NULL,
    created_at timestamptz NOT NULL,
    completed_at timestamptz NULL
);

CREATE TABLE IF NOT EXISTS olm_project_items (
    id uuid PRIMARY KEY,
    project_id uuid NOT NULL REFERENCES olm_projects (id) ON DELETE CASCADE,
    content_id int NOT NULL,
    content_guid uuid NOT NULL,
    content_name text NULL,
    source_language text NOT NULL,
    target_language text NOT NULL,
    publish_state text NULL,
    translate_name boolean NOT NULL,
    translate_slug boolean NOT NULL,
    provider_id text NULL,
    provider_target_language text NULL,
    added_at timestamptz NOT NULL
);
