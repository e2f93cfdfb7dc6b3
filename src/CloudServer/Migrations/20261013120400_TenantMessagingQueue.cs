/*
 * Adds three tables to the "cloud" schema: message templates per gym, outbound messages, and
 * provider status events. Up creates them and Down drops all three. Each table has a Guid primary
 * key plus CreatedAt, UpdatedAt, DeletedAt and IsDeleted columns. Keeping rows with IsDeleted
 * rather than removing them is up to code that reads these tables. No foreign keys or secondary
 * indexes are declared, so every link between the tables exists only as matching column values.
 */
namespace CloudServer.Migrations{public partial class TenantMessagingQueue:Microsoft.EntityFrameworkCore.Migrations.Migration{protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Templates belong to a gym through GymId. Body can hold up to 6000 characters, and
            // ParameterCount is a plain integer that the database never checks against Body.
            // ProviderTemplateId may be null, while SyncedAt must always be set, even on rows that
            // have no provider id.
            migrationBuilder.CreateTable(
                name: "TenantMessageTemplates",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                    Language = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    ProviderTemplateId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Body = table.Column<string>(type: "character varying(6000)", maxLength: 6000, nullable: false),
                    ParameterCount = table.Column<int>(type: "integer", nullable: false),
                    SyncedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint here. Two rows with the same GymId,
                    // Name and Language can therefore coexist unless application code prevents it.
                    table.PrimaryKey("PK_TenantMessageTemplates", x => x.Id);
                });

            // Each status event is a standalone row. Its ProviderMessageId is required and has the
            // same 300-character width as the nullable ProviderMessageId in the outbound table, so
            // events can be matched to messages by value. No foreign key links the two.
            migrationBuilder.CreateTable(
                name: "WhatsAppStatusEvents",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    EventHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    SenderPhoneId = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    ProviderMessageId = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    RecipientId = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    ProviderTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // EventHash is neither unique nor indexed here. Detecting repeated events by
                    // hash would need either a lookup by the caller or a later index.
                    table.PrimaryKey("PK_WhatsAppStatusEvents", x => x.Id);
                });

            // Outbound rows copy the template name, template body, phone number and consent
            // version at the time they are written. This lets a row stay readable after its
            // template changes, and TemplateId may be null. ParametersJson is unbounded text,
            // unlike the fixed-width columns. RequestHash is required and 64 characters wide, the
            // same as EventHash.
            migrationBuilder.CreateTable(
                name: "TenantOutboundMessages",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    MemberId = table.Column<Guid>(type: "uuid", nullable: true),
                    OperatorId = table.Column<Guid>(type: "uuid", nullable: false),
                    TemplateId = table.Column<Guid>(type: "uuid", nullable: true),
                    TemplateName = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                    TemplateBodySnapshot = table.Column<string>(type: "character varying(6000)", maxLength: 6000, nullable: false),
                    Language = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    ParametersJson = table.Column<string>(type: "text", nullable: false),
                    PhoneSnapshot = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    ConsentVersion = table.Column<int>(type: "integer", nullable: false),
                    SenderPhoneId = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    StatusReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ProviderMessageId = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    ProviderUpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DispatchStartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    RequestHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // TemplateId and MemberId are not foreign keys. Deleting a template or member
                    // leaves existing message rows and their snapshot columns untouched.
                    table.PrimaryKey("PK_TenantOutboundMessages", x => x.Id);
                });
        }

        /// <summary>
        /// The tables are dropped in the reverse order of their creation. No foreign keys exist
        /// between them, so the order does not matter for constraints, but it mirrors Up. Rolling
        /// back this migration discards all queued messages, templates and status events.
        /// </summary>
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder){migrationBuilder.DropTable(name: "TenantOutboundMessages",schema: "cloud");migrationBuilder.DropTable(name: "WhatsAppStatusEvents",schema: "cloud");migrationBuilder.DropTable(name: "TenantMessageTemplates",schema: "cloud");}}}
