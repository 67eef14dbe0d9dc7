/*
 * Builds the initial PostgreSQL schema through Entity Framework Core. Up first enables the hstore
 * and vector extensions, then creates 25 tables with their primary and foreign keys, and finally
 * adds the secondary and unique indexes. Down drops the same 25 tables. Tables are created in
 * dependency order, so each principal table named in a foreign key already exists when its
 * dependent table is built, and Down drops them dependents first for the same reason. Cascading
 * foreign keys link workspaces, apps, conversations and messages, so deleting one workspace row
 * can remove a whole tree of rows.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace NorsaTia.Migrations
{
    /// <inheritdoc />
    public partial class init : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The two annotations ask the Npgsql provider to create the hstore and vector
            // extensions when they are missing. The hstore type must exist before the secrets
            // columns of workspace_users and workspaces can be created, so this step runs before
            // any CreateTable.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:PostgresExtension:hstore", ",,")
                .Annotation("Npgsql:PostgresExtension:vector", ",,");

            // Plugin definitions are keyed by a uuid with no database default or identity, so
            // every insert has to supply the id. env_ui_data is mapped from JsonDocument while
            // metadata is mapped from a string, but both are jsonb. PostgreSQL therefore parses
            // the text written to metadata and rejects a row whose string is not valid JSON.
            // status, type and level are plain integers with no check constraint, so the database
            // accepts any int value for them.
            migrationBuilder.CreateTable(
                name: "agent_plugins",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    code_name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    description = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    status = table.Column<int>(type: "integer", nullable: false),
                    type = table.Column<int>(type: "integer", nullable: false),
                    level = table.Column<int>(type: "integer", nullable: false),
                    body = table.Column<string>(type: "text", nullable: true),
                    env_ui_data = table.Column<JsonDocument>(type: "jsonb", nullable: true),
                    metadata = table.Column<string>(type: "jsonb", nullable: true),
                    workspace_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    app_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    created_by = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    modified_by = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    modified_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // A single-column key on the uuid. Uniqueness of plugins by name is handled
                    // separately by the composite unique index created at the end of Up.
                    table.PrimaryKey("pk_agent_plugins", x => x.id);
                });

            // message_id carries no foreign key, so the database neither checks that the message
            // exists nor removes log rows when a chat_messages row is deleted. The index created
            // later on message_id is what makes lookups by message efficient. The id is a
            // caller-supplied string of at most 64 characters, and data is jsonb, so it must hold
            // valid JSON or be null.
            migrationBuilder.CreateTable(
                name: "chat_message_logs",
                columns: table => new
                {
                    id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    message_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    action = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    data = table.Column<string>(type: "jsonb", nullable: true),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_chat_message_logs", x => x.id);
                });

            // Every string column here is unbounded text. The audit columns follow the pattern
            // used across the schema: created_by and created_on are required, while modified_by
            // and modified_on stay nullable until a first update writes them.
            migrationBuilder.CreateTable(
                name: "license_info",
                columns: table => new
                {
                    id = table.Column<string>(type: "text", nullable: false),
                    key = table.Column<string>(type: "text", nullable: false),
                    content = table.Column<string>(type: "text", nullable: false),
                    created_by = table.Column<string>(type: "text", nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    modified_by = table.Column<string>(type: "text", nullable: true),
                    modified_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_license_info", x => x.id);
                });

            // A collection is identified by the pair (workspace_id, key) rather than by a
            // surrogate id. No foreign key ties workspace_id to the workspaces table.
            migrationBuilder.CreateTable(
                name: "memory_collections",
                columns: table => new
                {
                    workspace_id = table.Column<string>(type: "text", nullable: false),
                    key = table.Column<string>(type: "text", nullable: false),
                    name = table.Column<string>(type: "text", nullable: false),
                    description = table.Column<string>(type: "text", nullable: true),
                    created_by = table.Column<string>(type: "text", nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    modified_by = table.Column<string>(type: "text", nullable: true),
                    modified_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Because the key is composite, the same key can be reused in different
                    // workspaces. For example, ("w1","docs") and ("w2","docs") are two separate
                    // rows, while inserting ("w1","docs") a second time fails with a unique
                    // violation.
                    table.PrimaryKey("pk_memory_collections", x => new { x.workspace_id, x.key });
                });

            // Content rows point to a collection through workspace_id and collection_key, but no
            // foreign key to memory_collections is declared and no index is created on these
            // columns. The database therefore accepts contents for a collection that does not
            // exist and leaves them in place when a collection row is deleted. metadata is jsonb
            // and NOT NULL, so every insert must supply valid JSON, such as an empty object,
            // rather than null.
            migrationBuilder.CreateTable(
                name: "memory_contents",
                columns: table => new
                {
                    id = table.Column<string>(type: "text", nullable: false),
                    workspace_id = table.Column<string>(type: "text", nullable: false),
                    collection_key = table.Column<string>(type: "text", nullable: false),
                    rank = table.Column<int>(type: "integer", nullable: false),
                    content = table.Column<string>(type: "text", nullable: false),
                    metadata = table.Column<string>(type: "jsonb", nullable: false),
                    content_type = table.Column<int>(type: "integer", nullable: false),
                    status = table.Column<int>(type: "integer", nullable: false),
                    created_by = table.Column<string>(type: "text", nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    modified_by = table.Column<string>(type: "text", nullable: true),
                    modified_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_memory_contents", x => x.id);
                });

            // Role rows follow the ASP.NET Core Identity layout with an extra description column.
            // name and normalized_name are capped at 256 characters, and concurrency_stamp is the
            // text value Identity compares to detect concurrent updates.
            migrationBuilder.CreateTable(
                name: "roles",
                columns: table => new
                {
                    id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    description = table.Column<string>(type: "text", nullable: true),
                    name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    normalized_name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    concurrency_stamp = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The 64-character string id is the target of role_claims.role_id and
                    // user_roles.role_id. Both of those columns use the same character varying(64)
                    // type.
                    table.PrimaryKey("pk_roles", x => x.id);
                });

            // A third party is tied to a workspace only by its workspace_id text value. With no
            // foreign key, deleting a workspace leaves these rows untouched. hash_token is
            // required text and is_disabled is a non-null flag.
            migrationBuilder.CreateTable(
                name: "third_parties",
                columns: table => new
                {
                    id = table.Column<string>(type: "text", nullable: false),
                    name = table.Column<string>(type: "text", nullable: false),
                    hash_token = table.Column<string>(type: "text", nullable: false),
                    workspace_id = table.Column<string>(type: "text", nullable: false),
                    is_disabled = table.Column<bool>(type: "boolean", nullable: false),
                    created_by = table.Column<string>(type: "text", nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_third_parties", x => x.id);
                });

            // Tokens are keyed by the token string itself. No two rows can carry the same token,
            // and a lookup by token uses the primary key index. workspace_id is nullable, and
            // user_id has no foreign key to users.
            migrationBuilder.CreateTable(
                name: "user_access_tokens",
                columns: table => new
                {
                    token = table.Column<string>(type: "text", nullable: false),
                    user_id = table.Column<string>(type: "text", nullable: false),
                    workspace_id = table.Column<string>(type: "text", nullable: true),
                    name = table.Column<string>(type: "text", nullable: false),
                    remark = table.Column<string>(type: "text", nullable: true),
                    created_by = table.Column<string>(type: "text", nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_user_access_tokens", x => x.token);
                });

            // The id is an identity column generated by default. PostgreSQL fills it from its
            // sequence when an insert omits it, but it also accepts an explicit id. An explicit id
            // does not advance the sequence, so a later generated value can collide with it. The
            // other identity columns below behave the same way.
            migrationBuilder.CreateTable(
                name: "user_actions",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    workspace_id = table.Column<string>(type: "text", nullable: true),
                    user_id = table.Column<string>(type: "text", nullable: true),
                    action_type = table.Column<int>(type: "integer", nullable: false),
                    action_source = table.Column<string>(type: "text", nullable: true),
                    content = table.Column<string>(type: "text", nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_user_actions", x => x.id);
                });

            // User rows follow the ASP.NET Core Identity layout plus extra columns: display_name,
            // avatar_url, gender, is_disabled, is_deleted, is_activated and workspace_count.
            // Setting is_deleted changes no other row. The cascades declared on user_claims,
            // user_logins, user_roles, user_tokens, favorite_apps and workspace_user_invitations
            // fire only when the users row itself is deleted. lockout_end is the only
            // DateTimeOffset column, and like the DateTime columns it is stored as timestamp with
            // time zone.
            migrationBuilder.CreateTable(
                name: "users",
                columns: table => new
                {
                    id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    display_name = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    avatar_url = table.Column<string>(type: "text", nullable: true),
                    gender = table.Column<int>(type: "integer", nullable: false),
                    is_disabled = table.Column<bool>(type: "boolean", nullable: false),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false),
                    is_activated = table.Column<bool>(type: "boolean", nullable: false),
                    workspace_count = table.Column<int>(type: "integer", nullable: false),
                    user_name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    normalized_user_name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    normalized_email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    email_confirmed = table.Column<bool>(type: "boolean", nullable: false),
                    password_hash = table.Column<string>(type: "text", nullable: true),
                    security_stamp = table.Column<string>(type: "text", nullable: true),
                    concurrency_stamp = table.Column<string>(type: "text", nullable: true),
                    phone_number = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    phone_number_confirmed = table.Column<bool>(type: "boolean", nullable: false),
                    two_factor_enabled = table.Column<bool>(type: "boolean", nullable: false),
                    lockout_end = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    lockout_enabled = table.Column<bool>(type: "boolean", nullable: false),
                    access_failed_count = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The 64-character id is what user_claims, user_logins, user_roles,
                    // user_tokens, favorite_apps and workspace_user_invitations reference. All of
                    // those tables are created after this one.
                    table.PrimaryKey("pk_users", x => x.id);
                });

            // Codes are stored against a contact string and a contact_type integer. user_id is
            // nullable with no foreign key, so a code row can exist without any matching user.
            // expires_at is nullable, and no index is created here on contact or code.
            migrationBuilder.CreateTable(
                name: "verification_codes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    user_id = table.Column<string>(type: "text", nullable: true),
                    contact_type = table.Column<int>(type: "integer", nullable: false),
                    contact = table.Column<string>(type: "text", nullable: false),
                    code = table.Column<string>(type: "text", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    expires_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_verification_codes", x => x.id);
                });

            // Workspace-level roles use the composite key (workspace_id, key), like
            // memory_collections. permissions is a non-null text[] column, so a role without
            // permissions must be stored as an empty array, not as null.
            migrationBuilder.CreateTable(
                name: "workspace_roles",
                columns: table => new
                {
                    workspace_id = table.Column<string>(type: "text", nullable: false),
                    key = table.Column<string>(type: "text", nullable: false),
                    name = table.Column<string>(type: "text", nullable: false),
                    description = table.Column<string>(type: "text", nullable: true),
                    permissions = table.Column<string[]>(type: "text[]", nullable: false),
                    created_by = table.Column<string>(type: "text", nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    modified_by = table.Column<string>(type: "text", nullable: true),
                    modified_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_workspace_roles", x => new { x.workspace_id, x.key });
                });

            // Membership rows hold workspace_id and user_id as plain text. There are no foreign
            // keys and no unique index on the pair, so the database itself allows the same user to
            // appear twice in one workspace. roles is a non-null text[]. secrets uses the hstore
            // type enabled at the start of Up and maps to Dictionary<string, string>; the column
            // as a whole may be null.
            migrationBuilder.CreateTable(
                name: "workspace_users",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    workspace_id = table.Column<string>(type: "text", nullable: false),
                    user_id = table.Column<string>(type: "text", nullable: false),
                    roles = table.Column<string[]>(type: "text[]", nullable: false),
                    status = table.Column<int>(type: "integer", nullable: false),
                    secrets = table.Column<Dictionary<string, string>>(type: "hstore", nullable: true),
                    created_by = table.Column<string>(type: "text", nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_workspace_users", x => x.id);
                });

            // Workspace ids are unbounded text here, while the tables that reference them declare
            // workspace_id as character varying(64). PostgreSQL accepts foreign keys between these
            // string types, and only ids of at most 64 characters can then appear in the
            // referencing rows. secrets is an hstore column like the one on workspace_users.
            migrationBuilder.CreateTable(
                name: "workspaces",
                columns: table => new
                {
                    id = table.Column<string>(type: "text", nullable: false),
                    name = table.Column<string>(type: "text", nullable: false),
                    description = table.Column<string>(type: "text", nullable: true),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false),
                    is_disabled = table.Column<bool>(type: "boolean", nullable: false),
                    avatar = table.Column<string>(type: "text", nullable: true),
                    secrets = table.Column<Dictionary<string, string>>(type: "hstore", nullable: true),
                    created_by = table.Column<string>(type: "text", nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    modified_by = table.Column<string>(type: "text", nullable: true),
                    modified_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Five tables created later reference this key: apps, files,
                    // workspace_user_invitations, chat_conversations and favorite_apps. This table
                    // must therefore exist before any of them is created.
                    table.PrimaryKey("pk_workspaces", x => x.id);
                });

            // From here on, tables declare foreign keys inside the same CreateTable call, so each
            // principal table must already exist. role_claims needs roles, which was created
            // above.
            migrationBuilder.CreateTable(
                name: "role_claims",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    role_id = table.Column<string>(type: "character varying(64)", nullable: false),
                    claim_type = table.Column<string>(type: "text", nullable: true),
                    claim_value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_role_claims", x => x.id);
                    // Cascade delete: removing a roles row removes all of its role_claims rows in
                    // the same statement.
                    table.ForeignKey(
                        name: "fk_role_claims_asp_net_roles_role_id",
                        column: x => x.role_id,
                        principalTable: "roles",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Claims attached to users, with an identity id. user_id matches the character
            // varying(64) id of users.
            migrationBuilder.CreateTable(
                name: "user_claims",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    user_id = table.Column<string>(type: "character varying(64)", nullable: false),
                    claim_type = table.Column<string>(type: "text", nullable: true),
                    claim_value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_user_claims", x => x.id);
                    // Cascade delete: removing a users row removes all of its claims.
                    table.ForeignKey(
                        name: "fk_user_claims_asp_net_users_user_id",
                        column: x => x.user_id,
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // External login records. Unlike user_claims, this table has no surrogate id; its key
            // is built from the provider columns.
            migrationBuilder.CreateTable(
                name: "user_logins",
                columns: table => new
                {
                    login_provider = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    provider_key = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    provider_display_name = table.Column<string>(type: "text", nullable: true),
                    user_id = table.Column<string>(type: "character varying(64)", nullable: false)
                },
                constraints: table =>
                {
                    // The key (login_provider, provider_key) maps one external login to exactly
                    // one user row. A second insert with the same provider and provider key fails,
                    // even when it names a different user_id. Both key parts are limited to 128
                    // characters.
                    table.PrimaryKey("pk_user_logins", x => new { x.login_provider, x.provider_key });
                    // Cascade delete: removing a user removes that user's external logins.
                    table.ForeignKey(
                        name: "fk_user_logins_asp_net_users_user_id",
                        column: x => x.user_id,
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A join table between users and roles with no columns other than the two references.
            migrationBuilder.CreateTable(
                name: "user_roles",
                columns: table => new
                {
                    user_id = table.Column<string>(type: "character varying(64)", nullable: false),
                    role_id = table.Column<string>(type: "character varying(64)", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key makes each (user_id, role_id) pair unique, so assigning
                    // the same role twice to one user is rejected. Its leading column, user_id,
                    // also serves lookups by user, and only role_id gets a separate index later.
                    table.PrimaryKey("pk_user_roles", x => new { x.user_id, x.role_id });
                    // Deleting a role removes every assignment of that role.
                    table.ForeignKey(
                        name: "fk_user_roles_asp_net_roles_role_id",
                        column: x => x.role_id,
                        principalTable: "roles",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a user removes every role assignment of that user. With the
                    // previous foreign key, a link row disappears when either side is deleted.
                    table.ForeignKey(
                        name: "fk_user_roles_asp_net_users_user_id",
                        column: x => x.user_id,
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Per-user token values, keyed without a surrogate id.
            migrationBuilder.CreateTable(
                name: "user_tokens",
                columns: table => new
                {
                    user_id = table.Column<string>(type: "character varying(64)", nullable: false),
                    login_provider = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    name = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The three-part key lets a user hold several tokens, but only one per
                    // (login_provider, name). For example, (u1, "p", "a") and (u1, "p", "b") can
                    // coexist, while a second (u1, "p", "a") is rejected. value itself is
                    // nullable.
                    table.PrimaryKey("pk_user_tokens", x => new { x.user_id, x.login_provider, x.name });
                    // Cascade delete: removing a user removes all of that user's tokens.
                    table.ForeignKey(
                        name: "fk_user_tokens_asp_net_users_user_id",
                        column: x => x.user_id,
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Apps belong to a required workspace and carry several jsonb payloads. settings,
            // context_settings and plugin_settings are mapped from strings, and ui_data from
            // JsonDocument. enable_upload_image has a database default of false, which applies
            // when an insert omits the column. template is required, and labels is a nullable
            // text[].
            migrationBuilder.CreateTable(
                name: "apps",
                columns: table => new
                {
                    id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    alias_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    description = table.Column<string>(type: "text", nullable: true),
                    avatar_url = table.Column<string>(type: "text", nullable: true),
                    workspace_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false),
                    is_disabled = table.Column<bool>(type: "boolean", nullable: false),
                    settings = table.Column<string>(type: "jsonb", nullable: true),
                    context_settings = table.Column<string>(type: "jsonb", nullable: true),
                    status = table.Column<int>(type: "integer", nullable: false),
                    template = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    labels = table.Column<string[]>(type: "text[]", nullable: true),
                    ui_data = table.Column<JsonDocument>(type: "jsonb", nullable: true),
                    enable_upload_image = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
                    plugin_settings = table.Column<string>(type: "jsonb", nullable: true),
                    created_by = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    modified_by = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    modified_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // alias_id is a separate nullable column with no unique index, so the key here
                    // is only the id.
                    table.PrimaryKey("pk_apps", x => x.id);
                    // Deleting a workspace cascades to its apps. From apps it continues to
                    // chat_conversations and favorite_apps, and from conversations to
                    // chat_messages.
                    table.ForeignKey(
                        name: "fk_apps_workspaces_workspace_id",
                        column: x => x.workspace_id,
                        principalTable: "workspaces",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // File records store url, file_path, content_type and a bigint file_size. Sizes beyond
            // the 32-bit limit of 2,147,483,647 bytes therefore fit. biz is an integer with no
            // constraint, and extension is capped at 16 characters.
            migrationBuilder.CreateTable(
                name: "files",
                columns: table => new
                {
                    id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    url = table.Column<string>(type: "text", nullable: false),
                    file_path = table.Column<string>(type: "text", nullable: false),
                    biz = table.Column<int>(type: "integer", nullable: false),
                    content_type = table.Column<string>(type: "text", nullable: false),
                    file_size = table.Column<long>(type: "bigint", nullable: false),
                    original_file_name = table.Column<string>(type: "text", nullable: true),
                    extension = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    data = table.Column<string>(type: "text", nullable: true),
                    workspace_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    created_by = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    modified_by = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    modified_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_files", x => x.id);
                    // No onDelete is passed, so the constraint uses the migration default of no
                    // action. In PostgreSQL, a DELETE of a workspace that still has files is
                    // therefore rejected, even though other child tables cascade. Files whose
                    // nullable workspace_id is null are not linked to any workspace and are never
                    // checked.
                    table.ForeignKey(
                        name: "fk_files_workspaces_workspace_id",
                        column: x => x.workspace_id,
                        principalTable: "workspaces",
                        principalColumn: "id");
                });

            // Invitations link a workspace, an inviting user and an optional invited user. The id
            // is an identity column, and code is required with up to 256 characters.
            migrationBuilder.CreateTable(
                name: "workspace_user_invitations",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    workspace_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    user_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    name = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    status = table.Column<int>(type: "integer", nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    inviter_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    code = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_workspace_user_invitations", x => x.id);
                    // inviter_id is required and cascades, so deleting the inviting user deletes
                    // the invitations that user sent.
                    table.ForeignKey(
                        name: "fk_workspace_user_invitations_users_inviter_id",
                        column: x => x.inviter_id,
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // user_id uses SetNull: deleting the invited user keeps the invitation and
                    // clears its user_id. SetNull depends on this column being nullable, which it
                    // is.
                    table.ForeignKey(
                        name: "fk_workspace_user_invitations_users_user_id",
                        column: x => x.user_id,
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting a workspace deletes all of its invitations.
                    table.ForeignKey(
                        name: "fk_workspace_user_invitations_workspaces_workspace_id",
                        column: x => x.workspace_id,
                        principalTable: "workspaces",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Conversations belong to a required app and a required workspace. external_user_id,
            // third_party_app_name and client_id are nullable 256-character columns that
            // chat_messages also carries. enable_upload_image defaults to false in the database,
            // as on apps. settings, context_settings and plugin_settings are jsonb mapped from
            // strings.
            migrationBuilder.CreateTable(
                name: "chat_conversations",
                columns: table => new
                {
                    id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    app_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    workspace_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    title = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    description = table.Column<string>(type: "text", nullable: true),
                    settings = table.Column<string>(type: "jsonb", nullable: true),
                    context_settings = table.Column<string>(type: "jsonb", nullable: true),
                    system_message = table.Column<string>(type: "text", nullable: true),
                    scene = table.Column<int>(type: "integer", nullable: false),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false),
                    external_user_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    third_party_app_name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    client_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    enable_upload_image = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
                    plugin_settings = table.Column<string>(type: "jsonb", nullable: true),
                    created_by = table.Column<string>(type: "text", nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_chat_conversations", x => x.id);
                    // Deleting an app deletes its conversations, and through the next cascade,
                    // their messages.
                    table.ForeignKey(
                        name: "fk_chat_conversations_apps_app_id",
                        column: x => x.app_id,
                        principalTable: "apps",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // A second cascade, from workspaces. Deleting a workspace reaches a
                    // conversation both directly and through its app; PostgreSQL accepts such
                    // multiple cascade paths, and the row is removed once.
                    table.ForeignKey(
                        name: "fk_chat_conversations_workspaces_workspace_id",
                        column: x => x.workspace_id,
                        principalTable: "workspaces",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Per-user favorites with an identity id. pined_at is nullable, unlike is_pined, which
            // is a required flag.
            migrationBuilder.CreateTable(
                name: "favorite_apps",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    workspace_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    app_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    user_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    is_pined = table.Column<bool>(type: "boolean", nullable: false),
                    pined_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_favorite_apps", x => x.id);
                    // All three references on this table cascade, so a favorite disappears when
                    // its app, its user or its workspace is deleted.
                    table.ForeignKey(
                        name: "fk_favorite_apps_apps_app_id",
                        column: x => x.app_id,
                        principalTable: "apps",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_favorite_apps_users_user_id",
                        column: x => x.user_id,
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_favorite_apps_workspaces_workspace_id",
                        column: x => x.workspace_id,
                        principalTable: "workspaces",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Messages belong to a conversation through a required conversation_id. user_id and
            // user_name have no foreign key, so deleting a user leaves that user's message rows in
            // place. prompt_image_urls is a nullable text[], and token_usage is jsonb mapped from
            // a string.
            migrationBuilder.CreateTable(
                name: "chat_messages",
                columns: table => new
                {
                    id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    conversation_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    user_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    user_name = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    external_user_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    third_party_app_name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    client_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    chat_role = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    prompt = table.Column<string>(type: "text", nullable: true),
                    content = table.Column<string>(type: "text", nullable: true),
                    prompt_image_urls = table.Column<string[]>(type: "text[]", nullable: true),
                    token_usage = table.Column<string>(type: "jsonb", nullable: true),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false),
                    created_on = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_chat_messages", x => x.id);
                    // This cascade is the last link of the chain workspaces, apps,
                    // chat_conversations, chat_messages. Deleting one workspace row deletes its
                    // apps, their conversations and those conversations' messages, provided no
                    // files row blocks the delete.
                    table.ForeignKey(
                        name: "fk_chat_messages_chat_conversations_conversation_id",
                        column: x => x.conversation_id,
                        principalTable: "chat_conversations",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique over (code_name, workspace_id). PostgreSQL treats nulls as distinct in unique
            // indexes by default. Inserting ("x","w1") twice fails, but ("x",null) twice succeeds,
            // so the check only binds plugins that have a workspace_id.
            migrationBuilder.CreateIndex(
                name: "ix_agent_plugins_code_name_workspace_id",
                table: "agent_plugins",
                columns: new[] { "code_name", "workspace_id" },
                unique: true);

            // PostgreSQL does not index foreign key columns on its own. This index, and the
            // similar ones below on app_id, conversation_id, user_id, role_id and inviter_id,
            // serve lookups by parent. They also let cascading and no-action checks find child
            // rows without a full table scan.
            migrationBuilder.CreateIndex(
                name: "ix_apps_workspace_id",
                table: "apps",
                column: "workspace_id");

            migrationBuilder.CreateIndex(
                name: "ix_chat_conversations_app_id",
                table: "chat_conversations",
                column: "app_id");

            migrationBuilder.CreateIndex(
                name: "ix_chat_conversations_workspace_id",
                table: "chat_conversations",
                column: "workspace_id");

            // created_at gets its own index, which suits range filters over time on the log table.
            migrationBuilder.CreateIndex(
                name: "ix_chat_message_logs_created_at",
                table: "chat_message_logs",
                column: "created_at");

            // Supports lookups of log rows by message, since no foreign key or other index covers
            // message_id.
            migrationBuilder.CreateIndex(
                name: "ix_chat_message_logs_message_id",
                table: "chat_message_logs",
                column: "message_id");

            migrationBuilder.CreateIndex(
                name: "ix_chat_messages_conversation_id",
                table: "chat_messages",
                column: "conversation_id");

            // Serves the cascade from apps and lookups of favorites by app.
            migrationBuilder.CreateIndex(
                name: "ix_favorite_apps_app_id",
                table: "favorite_apps",
                column: "app_id");

            // Serves the cascade from users and lookups of a user's favorites.
            migrationBuilder.CreateIndex(
                name: "ix_favorite_apps_user_id",
                table: "favorite_apps",
                column: "user_id");

            // Unique over (workspace_id, app_id, user_id), all NOT NULL, so a user can favorite a
            // given app only once per workspace. Its leading column also serves lookups by
            // workspace, and no separate workspace_id index is created for favorite_apps.
            migrationBuilder.CreateIndex(
                name: "ix_favorite_apps_workspace_id_app_id_user_id",
                table: "favorite_apps",
                columns: new[] { "workspace_id", "app_id", "user_id" },
                unique: true);

            // Lets the no-action check find a workspace's files quickly when a workspace row is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "ix_files_workspace_id",
                table: "files",
                column: "workspace_id");

            // Serves the cascade from roles to role_claims.
            migrationBuilder.CreateIndex(
                name: "ix_role_claims_role_id",
                table: "role_claims",
                column: "role_id");

            // Unique on normalized_name. The column is nullable and nulls are distinct, so several
            // roles without a normalized name can coexist, but two roles with the same normalized
            // name cannot.
            migrationBuilder.CreateIndex(
                name: "ux_roles_normalized_name",
                table: "roles",
                column: "normalized_name",
                unique: true);

            // Serves the cascade from users and lookups of a user's claims.
            migrationBuilder.CreateIndex(
                name: "ix_user_claims_user_id",
                table: "user_claims",
                column: "user_id");

            // The primary key of user_logins starts with login_provider, so lookups by user need
            // this separate index.
            migrationBuilder.CreateIndex(
                name: "ix_user_logins_user_id",
                table: "user_logins",
                column: "user_id");

            // Lookups by user are covered by the primary key of user_roles; this index covers the
            // role side.
            migrationBuilder.CreateIndex(
                name: "ix_user_roles_role_id",
                table: "user_roles",
                column: "role_id");

            // normalized_email is indexed but not unique, so the database allows several users
            // with the same normalized email. Only normalized_user_name, below, is unique.
            migrationBuilder.CreateIndex(
                name: "ix_users_normalized_email",
                table: "users",
                column: "normalized_email");

            // Unique on normalized_user_name; as with roles, nulls are distinct, so several users
            // without a normalized user name are allowed.
            migrationBuilder.CreateIndex(
                name: "ux_users_normalized_user_name",
                table: "users",
                column: "normalized_user_name",
                unique: true);

            // A hash index on code speeds equality lookups, such as finding an invitation by its
            // code, but cannot serve range or ordering queries. PostgreSQL hash indexes cannot be
            // unique, so the database does not enforce distinct codes.
            migrationBuilder.CreateIndex(
                name: "ix_workspace_user_invitations_code",
                table: "workspace_user_invitations",
                column: "code")
                .Annotation("Npgsql:IndexMethod", "hash");

            // Serves the cascade from users through inviter_id.
            migrationBuilder.CreateIndex(
                name: "ix_workspace_user_invitations_inviter_id",
                table: "workspace_user_invitations",
                column: "inviter_id");

            // Serves the SetNull action when an invited user is deleted.
            migrationBuilder.CreateIndex(
                name: "ix_workspace_user_invitations_user_id",
                table: "workspace_user_invitations",
                column: "user_id");

            // Serves the cascade from workspaces to their invitations.
            migrationBuilder.CreateIndex(
                name: "ix_workspace_user_invitations_workspace_id",
                table: "workspace_user_invitations",
                column: "workspace_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up by dropping tables; indexes and foreign key constraints go with
            // their tables. Order matters because PostgreSQL refuses to drop a table that a
            // remaining foreign key still references unless CASCADE is used. Tables no other table
            // references go first, and roles, users, apps and workspaces come last.
            migrationBuilder.DropTable(
                name: "agent_plugins");

            migrationBuilder.DropTable(
                name: "chat_message_logs");

            // chat_messages is dropped before chat_conversations, which it references.
            migrationBuilder.DropTable(
                name: "chat_messages");

            // favorite_apps references apps, users and workspaces, so it goes before all three.
            migrationBuilder.DropTable(
                name: "favorite_apps");

            // files is dropped before workspaces, the only table it references.
            migrationBuilder.DropTable(
                name: "files");

            migrationBuilder.DropTable(
                name: "license_info");

            migrationBuilder.DropTable(
                name: "memory_collections");

            migrationBuilder.DropTable(
                name: "memory_contents");

            // role_claims goes before roles.
            migrationBuilder.DropTable(
                name: "role_claims");

            migrationBuilder.DropTable(
                name: "third_parties");

            migrationBuilder.DropTable(
                name: "user_access_tokens");

            migrationBuilder.DropTable(
                name: "user_actions");

            // user_claims, user_logins, user_roles and user_tokens all reference users, and
            // user_roles also references roles, so they are dropped before those two tables.
            migrationBuilder.DropTable(
                name: "user_claims");

            migrationBuilder.DropTable(
                name: "user_logins");

            migrationBuilder.DropTable(
                name: "user_roles");

            migrationBuilder.DropTable(
                name: "user_tokens");

            migrationBuilder.DropTable(
                name: "verification_codes");

            migrationBuilder.DropTable(
                name: "workspace_roles");

            // The invitations reference users and workspaces, so they go before both.
            migrationBuilder.DropTable(
                name: "workspace_user_invitations");

            migrationBuilder.DropTable(
                name: "workspace_users");

            // chat_conversations can go only after chat_messages is dropped. It still references
            // apps and workspaces, which are dropped after it.
            migrationBuilder.DropTable(
                name: "chat_conversations");

            // By now role_claims and user_roles are gone, so nothing references roles anymore.
            migrationBuilder.DropTable(
                name: "roles");

            // All seven tables that referenced users have been dropped above, so users can be
            // removed.
            migrationBuilder.DropTable(
                name: "users");

            // apps goes after chat_conversations and favorite_apps, its only dependents.
            migrationBuilder.DropTable(
                name: "apps");

            // workspaces is last because apps, files, workspace_user_invitations,
            // chat_conversations and favorite_apps all referenced it.
            migrationBuilder.DropTable(
                name: "workspaces");
        }
    }
}
