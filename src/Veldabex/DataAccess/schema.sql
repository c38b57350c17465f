-- Tables of the export/import module; applied by db/setup.sh. Every statement may run again.

CREATE TABLE IF NOT EXISTS mandators (
    id uuid PRIMARY KEY,
    name text NOT NULL UNIQUE,
    participant_list_export_format integer NOT NULL DEFAULT 0,
    remove_time_from_dates boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS users (
    id integer PRIMARY KEY,
    mandator_id uuid NOT NULL REFERENCES mandators(id),
    lastname text,
    surname text,
    logonname text,
    registernumber text
);

CREATE TABLE IF NOT EXISTS action_log (
    id serial PRIMARY KEY,
    user_id integer NOT NULL,
    mandator_id uuid,
    action integer NOT NULL,
    description text,
    duration_ms integer,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);

CREATE TABLE IF NOT EXISTS files (
    id uuid PRIMARY KEY,
    mandator_id uuid NOT NULL,
    filename text NOT NULL,
    title text,
    description text,
    mimetype text,
    file_class integer NOT NULL,
    filedata bytea,
    user_id integer,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);

CREATE TABLE IF NOT EXISTS file_attachments (
    object_id uuid NOT NULL,
    file_id uuid NOT NULL REFERENCES files(id) ON DELETE CASCADE,
    PRIMARY KEY (object_id, file_id)
);

CREATE TABLE IF NOT EXISTS learning_types (
    id integer NOT NULL,
    mandator_id uuid NOT NULL REFERENCES mandators(id),
    export_key text NOT NULL,
    reference_id integer NOT NULL,
    PRIMARY KEY (mandator_id, id)
);

CREATE TABLE IF NOT EXISTS learning_contents (
    mandator_id uuid NOT NULL REFERENCES mandators(id),
    content_key text NOT NULL,
    display_text text NOT NULL,
    PRIMARY KEY (mandator_id, content_key)
);

-- Trainings (also the titles that training events belong to), trainers and training events.
CREATE TABLE IF NOT EXISTS trainings (
    id uuid PRIMARY KEY,
    mandator_id uuid NOT NULL,
    title text NOT NULL,
    description text,
    item_type_id integer,
    language_id integer,
    education_time integer NOT NULL DEFAULT 0,
    learning_type_id integer,
    learning_content text,
    is_visible_in_education_card integer,
    location text,
    start_date timestamp,
    end_date timestamp,
    is_published boolean NOT NULL DEFAULT false,
    created_by integer,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);

CREATE TABLE IF NOT EXISTS trainers (
    id uuid PRIMARY KEY,
    mandator_id uuid NOT NULL,
    firstname text,
    lastname text NOT NULL
);

CREATE TABLE IF NOT EXISTS training_events (
    id uuid PRIMARY KEY,
    training_id uuid NOT NULL REFERENCES trainings(id),
    mandator_id uuid NOT NULL,
    title text,
    title_for_learners text,
    location text,
    start_date timestamp,
    end_date timestamp,
    course_units text,
    education_time integer NOT NULL DEFAULT 0,
    inherit_education_time boolean NOT NULL DEFAULT false,
    learning_type_id integer,
    learning_content text,
    is_published boolean NOT NULL DEFAULT false,
    show_in_appointments_calendar boolean NOT NULL DEFAULT false,
    created_by integer,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);

CREATE TABLE IF NOT EXISTS training_event_trainers (
    event_id uuid NOT NULL REFERENCES training_events(id) ON DELETE CASCADE,
    trainer_id uuid NOT NULL REFERENCES trainers(id),
    PRIMARY KEY (event_id, trainer_id)
);
