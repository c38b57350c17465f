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

-- Reports, their parameters and parameter types, and what reports and types are assigned to.
CREATE TABLE IF NOT EXISTS reports (
    id uuid PRIMARY KEY,
    codekey text,
    category_codekey text,
    name text NOT NULL,
    description text,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    created_by text,
    created_by_user_id integer,
    modified timestamp,
    modified_by text,
    modified_by_user_id integer,
    format_id integer NOT NULL DEFAULT 0,
    command_type_id integer,
    command text,
    export_handler text,
    admin_control text,
    extra_params text,
    export_multiple_tables_to_sheets integer NOT NULL DEFAULT 0,
    dates_with_time integer NOT NULL DEFAULT 0,
    mandator_mode integer NOT NULL DEFAULT 0,
    mandator_id uuid,
    is_standard integer NOT NULL DEFAULT 0,
    is_used_by_menu integer NOT NULL DEFAULT 0,
    import_file_name text
);

CREATE TABLE IF NOT EXISTS report_roles (
    report_id uuid NOT NULL REFERENCES reports(id) ON DELETE CASCADE,
    role_id integer NOT NULL,
    PRIMARY KEY (report_id, role_id)
);

CREATE TABLE IF NOT EXISTS report_mandators (
    report_id uuid NOT NULL REFERENCES reports(id) ON DELETE CASCADE,
    mandator_id uuid NOT NULL REFERENCES mandators(id),
    PRIMARY KEY (report_id, mandator_id)
);

CREATE TABLE IF NOT EXISTS report_formats (
    report_id uuid NOT NULL REFERENCES reports(id) ON DELETE CASCADE,
    format integer NOT NULL,
    PRIMARY KEY (report_id, format)
);

CREATE TABLE IF NOT EXISTS report_parameter_types (
    id uuid PRIMARY KEY,
    mandator_id uuid,
    is_system boolean NOT NULL DEFAULT false,
    name text,
    type integer NOT NULL DEFAULT 0,
    query text,
    report_id uuid,
    data_value_field text,
    data_text_field text
);

CREATE TABLE IF NOT EXISTS report_parameters (
    id uuid PRIMARY KEY,
    mandator_id uuid,
    is_system boolean NOT NULL DEFAULT false,
    name text,
    query_parameter_name text,
    parameter_type_id uuid
);

-- A parameter's settings in the context of a report.
CREATE TABLE IF NOT EXISTS report_parameter_assignments (
    report_id uuid NOT NULL REFERENCES reports(id) ON DELETE CASCADE,
    parameter_id uuid NOT NULL REFERENCES report_parameters(id) ON DELETE CASCADE,
    position serial,
    is_required boolean NOT NULL DEFAULT false,
    allow_multi_select boolean NOT NULL DEFAULT false,
    display_name text,
    default_value text,
    width_pixels integer,
    render_hint integer NOT NULL DEFAULT 0,
    PRIMARY KEY (report_id, parameter_id)
);

-- A parameter's settings in the context of a parameter type.
CREATE TABLE IF NOT EXISTS parameter_type_assignments (
    parameter_type_id uuid NOT NULL REFERENCES report_parameter_types(id) ON DELETE CASCADE,
    parameter_id uuid NOT NULL REFERENCES report_parameters(id) ON DELETE CASCADE,
    position serial,
    is_required boolean NOT NULL DEFAULT false,
    allow_multi_select boolean NOT NULL DEFAULT false,
    display_name text,
    default_value text,
    width_pixels integer,
    render_hint integer NOT NULL DEFAULT 0,
    disable_parameter integer NOT NULL DEFAULT 0,
    PRIMARY KEY (parameter_type_id, parameter_id)
);

-- Target groups and the rules that assign users to them: a rule's query is a tree of groups
-- (AND/OR) holding conditions on user attributes.
CREATE TABLE IF NOT EXISTS target_groups (
    id uuid PRIMARY KEY,
    mandator_id uuid NOT NULL,
    name text NOT NULL
);

CREATE TABLE IF NOT EXISTS assignment_rules (
    id uuid PRIMARY KEY,
    mandator_id uuid NOT NULL,
    title text NOT NULL,
    target_group_id uuid,
    modified timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    modified_by integer
);

CREATE TABLE IF NOT EXISTS assignment_rule_groups (
    id uuid PRIMARY KEY,
    rule_id uuid NOT NULL REFERENCES assignment_rules(id) ON DELETE CASCADE,
    parent_id uuid,
    operator integer NOT NULL DEFAULT 0,
    position integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS assignment_rule_conditions (
    id uuid PRIMARY KEY,
    group_id uuid NOT NULL REFERENCES assignment_rule_groups(id) ON DELETE CASCADE,
    field_name text NOT NULL,
    field_type integer NOT NULL,
    comparison text NOT NULL,
    value text,
    position integer NOT NULL DEFAULT 0
);

-- Education times of learners, their exports to exchanges (with acknowledgements) and the
-- pre-calculated education time of a learner in a qualification.
CREATE TABLE IF NOT EXISTS education_times (
    id uuid PRIMARY KEY,
    user_id integer NOT NULL,
    item_id uuid NOT NULL,
    title text NOT NULL,
    item_type text NOT NULL,
    is_external boolean NOT NULL DEFAULT false,
    is_visible boolean NOT NULL DEFAULT true,
    education_time integer NOT NULL DEFAULT 0,
    start_date timestamp,
    end_date timestamp,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);

CREATE TABLE IF NOT EXISTS education_time_exports (
    id uuid PRIMARY KEY,
    education_time_id uuid NOT NULL REFERENCES education_times(id) ON DELETE CASCADE,
    qualification_id uuid NOT NULL,
    exchanger_code_key text NOT NULL,
    created timestamp,
    created_by text,
    acknowledgement_date timestamp,
    acknowledgement_by text,
    acknowledgement_info text
);

CREATE TABLE IF NOT EXISTS qualification_precalculated_times (
    user_id integer NOT NULL,
    qualification_id uuid NOT NULL,
    education_time integer NOT NULL,
    PRIMARY KEY (user_id, qualification_id)
);

-- Print templates (Liquid markup producing HTML) by mandator and code name.
CREATE TABLE IF NOT EXISTS print_templates (
    mandator_id uuid NOT NULL,
    code_name text NOT NULL,
    template text NOT NULL,
    PRIMARY KEY (mandator_id, code_name)
);
