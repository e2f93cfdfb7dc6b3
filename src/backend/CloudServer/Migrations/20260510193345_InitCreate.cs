/*
 * Sets up the PostgreSQL storage for the CloudDb context. Up makes sure the "cloud" schema exists,
 * then creates 28 tables inside it, and Down drops the same 28 tables in exactly the reverse
 * order. Each table gets its columns and a primary key only, with no foreign keys, secondary
 * indexes or check constraints. Links carried by columns such as GymId, BranchId, InstallationId
 * and UserId are therefore kept by application code alone. Every table whose name does not start
 * with AspNet has a uuid Id plus CreatedAt, UpdatedAt, DeletedAt and IsDeleted. The AspNet tables
 * follow the column layout of ASP.NET Core Identity's user, role, claim, login and token tables,
 * with uuid user and role ids.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20260510193345_InitCreate")]
    public partial class InitCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates the "cloud" schema if it does not already exist. Every CreateTable call
            // below names this schema, so this step must come first, or the first table would fail
            // on a missing schema. It tolerates an existing schema, so Up still succeeds where the
            // schema was made by other means. EF Core applies a migration inside a transaction by
            // default, and PostgreSQL DDL is transactional, so a failure in any later CreateTable
            // rolls back the schema and the earlier tables with it.
            migrationBuilder.EnsureSchema(
                name: "cloud");

            // Plan table. The five Max* limits are non-null 32-bit integers, so each row carries a
            // number for every limit, up to 2,147,483,647, and nothing here rejects negatives.
            // FeatureFlagsJson is plain text, not jsonb, so PostgreSQL neither validates the JSON
            // nor can query inside it without a cast. AnnualPrice is numeric(18,2): at most 16
            // digits before the point and 2 after, so 1299.999 is stored rounded to 1300.00.
            migrationBuilder.CreateTable(
                name: "SubscriptionPlans",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    MaxBranches = table.Column<int>(type: "integer", nullable: false),
                    MaxInstallations = table.Column<int>(type: "integer", nullable: false),
                    MaxMembers = table.Column<int>(type: "integer", nullable: false),
                    MaxDevices = table.Column<int>(type: "integer", nullable: false),
                    MaxOwnerUsers = table.Column<int>(type: "integer", nullable: false),
                    FeatureFlagsJson = table.Column<string>(type: "text", nullable: false),
                    AnnualPrice = table.Column<decimal>(type: "numeric(18,2)", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key and has no database default, so every insert must supply
                    // the uuid. PostgreSQL backs the key with a unique index, and a second row
                    // with the same Id fails with a unique-violation error.
                    table.PrimaryKey("PK_SubscriptionPlans", x => x.Id);
                });

            // Gyms that other tables refer to through their GymId columns. ActivePlanId is
            // nullable, so a gym can have no plan, and a non-null value is not checked against
            // SubscriptionPlans. GymType is a plain integer whose meaning lives in application
            // code, so renumbering those values would reinterpret existing rows. The contact
            // columns come in two independent optional sets: ContactEmail/ContactPhone and
            // Email/Phone.
            migrationBuilder.CreateTable(
                name: "Gyms",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    LegalName = table.Column<string>(type: "text", nullable: true),
                    OwnerName = table.Column<string>(type: "text", nullable: true),
                    ContactEmail = table.Column<string>(type: "text", nullable: true),
                    ContactPhone = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    Country = table.Column<string>(type: "text", nullable: true),
                    City = table.Column<string>(type: "text", nullable: true),
                    Address = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    GymType = table.Column<int>(type: "integer", nullable: false),
                    ActivePlanId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Gyms is created second and dropped second to last in Down. Without foreign
                    // keys, PostgreSQL does not require that order.
                    table.PrimaryKey("PK_Gyms", x => x.Id);
                });

            // Ties a gym to a plan for a period. GymId and PlanId are required but are not checked
            // against Gyms or SubscriptionPlans. The period appears twice, as StartsAt/EndsAt and
            // StartDate/EndDate, and the status twice, as Status and SubscriptionStatus. All six
            // are non-null, so an insert needs values for both members of each pair, and the
            // database keeps no link between them. TaxRateBasisPoints is a whole integer, so any
            // fractional rate must be scaled before it is stored.
            migrationBuilder.CreateTable(
                name: "Subscriptions",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    PlanId = table.Column<Guid>(type: "uuid", nullable: false),
                    StartsAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndsAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SuspensionReason = table.Column<string>(type: "text", nullable: true),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    StartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SubscriptionStatus = table.Column<int>(type: "integer", nullable: false),
                    BillingCycle = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    AutoRenew = table.Column<bool>(type: "boolean", nullable: false),
                    TaxMode = table.Column<string>(type: "text", nullable: true),
                    TaxRateBasisPoints = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is indexed, so a query for a gym's subscriptions by GymId or PlanId
                    // has no supporting index here and scans the table. Amount follows the
                    // numeric(18,2) rounding, so 49.995 is stored as 50.00.
                    table.PrimaryKey("PK_Subscriptions", x => x.Id);
                });

            // Branches of a gym. GymId and Name are required, and Address and Phone are optional.
            // BranchId columns appear in Installations, AspNetUsers, CloudMembers,
            // CloudAttendanceLogs, CloudAccessLogs and ActivationCodes. None is enforced by the
            // database, so deleting a branch row leaves those values in place.
            migrationBuilder.CreateTable(
                name: "GymBranches",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Address = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // IsDeleted and DeletedAt are independent columns. The database accepts
                    // IsDeleted false with DeletedAt set, or the reverse, so keeping them
                    // consistent is up to the code that writes them.
                    table.PrimaryKey("PK_GymBranches", x => x.Id);
                });

            // Number is required text with no unique constraint, so two invoices may share a
            // number as far as PostgreSQL is concerned. SubscriptionId is nullable, so an invoice
            // need not name a subscription, and PaidAt stays null until it is set. Status is an
            // integer whose meaning is defined in application code.
            migrationBuilder.CreateTable(
                name: "Invoices",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    SubscriptionId = table.Column<Guid>(type: "uuid", nullable: true),
                    Number = table.Column<string>(type: "text", nullable: false),
                    IssuedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    PaidAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Lookups by GymId, Number or SubscriptionId have no index to use; only Id is
                    // keyed.
                    table.PrimaryKey("PK_Invoices", x => x.Id);
                });

            // Installations of a gym. MachineFingerprintHash is required text but is not unique
            // here, so the same value can sit on several rows. ActivatedAt and ExpiresAt are both
            // non-null, so no row can be inserted without an expiry instant. LastSeenAt and
            // LastSyncAt stay null until first written. BranchId and PlanId are optional, and
            // Status is an integer kept separately from the free-text SuspensionReason.
            migrationBuilder.CreateTable(
                name: "Installations",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    PlanId = table.Column<Guid>(type: "uuid", nullable: true),
                    MachineFingerprintHash = table.Column<string>(type: "text", nullable: false),
                    HardwareFingerprint = table.Column<string>(type: "text", nullable: true),
                    AppVersion = table.Column<string>(type: "text", nullable: true),
                    OsInfo = table.Column<string>(type: "text", nullable: true),
                    Hostname = table.Column<string>(type: "text", nullable: true),
                    Label = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SuspensionReason = table.Column<string>(type: "text", nullable: true),
                    ActivatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastSeenAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastSyncAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // The Installations Id value is what the InstallationId columns of the sync,
                    // license, validation, device and log tables carry, and what
                    // ActivationCodes.UsedByInstallationId carries. None of these columns is
                    // declared as a foreign key.
                    table.PrimaryKey("PK_Installations", x => x.Id);
                });

            // User table in the Identity layout with added columns: FullName, Scope, Role, GymId,
            // BranchId, IsActive, AccountStatus and timestamps. Scope is required varchar(32), so
            // a 33-character value is rejected on insert or update. UserName, NormalizedUserName
            // and both email columns are capped at 256 characters the same way. It has IsDeleted
            // but no DeletedAt. GymId and BranchId are nullable, so a user can belong to no gym.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    Scope = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Role = table.Column<string>(type: "text", nullable: true),
                    GymId = table.Column<Guid>(type: "uuid", nullable: true),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    AccountStatus = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    UserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                    PasswordHash = table.Column<string>(type: "text", nullable: true),
                    SecurityStamp = table.Column<string>(type: "text", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "text", nullable: true),
                    PhoneNumber = table.Column<string>(type: "text", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Uniqueness is enforced only on Id, so two rows may hold the same
                    // NormalizedUserName or NormalizedEmail at the database level.
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // Role table keyed by uuid, the same key type as the user table. AspNetUserRoles and
            // AspNetRoleClaims store both ids as uuid. Name and NormalizedName are optional and
            // capped at 256 characters.
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // There is no IsDeleted column here, so the table cannot mark a role as
                    // removed except by deleting the row.
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // Queue of per-record changes for a gym. Resource, Operation, TargetId and PayloadJson
            // are required, so each item names a resource, an operation and a target id, and
            // carries its data as text that PostgreSQL does not validate as JSON. BatchId and
            // InstallationId are nullable, so an item can be stored with neither set. EnqueuedAt
            // is required and separate from CreatedAt. LocalId and ClientDeviceId are optional
            // free text.
            migrationBuilder.CreateTable(
                name: "SyncQueueItems",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: true),
                    BatchId = table.Column<Guid>(type: "uuid", nullable: true),
                    Resource = table.Column<string>(type: "text", nullable: false),
                    Operation = table.Column<string>(type: "text", nullable: false),
                    TargetId = table.Column<Guid>(type: "uuid", nullable: false),
                    PayloadJson = table.Column<string>(type: "text", nullable: false),
                    EntityName = table.Column<string>(type: "text", nullable: true),
                    LocalId = table.Column<string>(type: "text", nullable: true),
                    ClientDeviceId = table.Column<string>(type: "text", nullable: true),
                    EnqueuedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Items are keyed only by Id, so reading the queue by GymId or in EnqueuedAt
                    // order has no supporting index and scans the table.
                    table.PrimaryKey("PK_SyncQueueItems", x => x.Id);
                });

            // Batch summary rows. Direction and Resource are required text. The four counters are
            // independent non-null integers with no check tying them together. For a batch with
            // ReceivedCount 10, the database accepts inserted, ignored and error counts of 7, 2
            // and 1, or any other numbers the writer supplies. GymId is nullable here, though it
            // is required on SyncQueueItems.
            migrationBuilder.CreateTable(
                name: "SyncBatches",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: true),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: true),
                    Direction = table.Column<string>(type: "text", nullable: false),
                    Resource = table.Column<string>(type: "text", nullable: false),
                    ReceivedCount = table.Column<int>(type: "integer", nullable: false),
                    InsertedCount = table.Column<int>(type: "integer", nullable: false),
                    IgnoredCount = table.Column<int>(type: "integer", nullable: false),
                    ErrorCount = table.Column<int>(type: "integer", nullable: false),
                    ProcessedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // ProcessedAt is non-null, so each batch row carries a processing instant from
                    // the moment it is inserted.
                    table.PrimaryKey("PK_SyncBatches", x => x.Id);
                });

            // GymId is optional, so a notification can concern no particular gym. Kind, Title and
            // Severity are required text, while Type and Body are optional. IsRead and ReadAt are
            // separate columns with no rule linking them, so a row can be marked read with a null
            // ReadAt.
            migrationBuilder.CreateTable(
                name: "SuperAdminNotifications",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: true),
                    Kind = table.Column<string>(type: "text", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: true),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Body = table.Column<string>(type: "text", nullable: true),
                    Severity = table.Column<string>(type: "text", nullable: false),
                    IsRead = table.Column<bool>(type: "boolean", nullable: false),
                    ReadAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is keyed, so fetching unread rows by IsRead scans the whole table.
                    table.PrimaryKey("PK_SuperAdminNotifications", x => x.Id);
                });

            // A payment submitted for a gym, with an optional InvoiceId. SubmittedByUserId is
            // required. ReviewedByUserId, ReviewedAt and ReviewNotes start out nullable, and
            // neither user id is checked against AspNetUsers. Amount uses numeric(18,2), Method is
            // required text and Status is an integer. ProofUrl and ReferenceNumber are optional
            // free text.
            migrationBuilder.CreateTable(
                name: "PaymentRequests",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    SubmittedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    Method = table.Column<string>(type: "text", nullable: false),
                    ReferenceNumber = table.Column<string>(type: "text", nullable: true),
                    ProofUrl = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ReviewNotes = table.Column<string>(type: "text", nullable: true),
                    ReviewedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReviewedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint, so several requests may name the
                    // same InvoiceId.
                    table.PrimaryKey("PK_PaymentRequests", x => x.Id);
                });

            // Same columns as SuperAdminNotifications except Type. GymId is required here, so
            // every row belongs to exactly one gym id.
            migrationBuilder.CreateTable(
                name: "OwnerNotifications",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "text", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Body = table.Column<string>(type: "text", nullable: true),
                    Severity = table.Column<string>(type: "text", nullable: false),
                    IsRead = table.Column<bool>(type: "boolean", nullable: false),
                    ReadAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed only by Id, so listing a gym's notifications by GymId scans the table.
                    table.PrimaryKey("PK_OwnerNotifications", x => x.Id);
                });

            // InstallationId is required and GymId optional. TokenHash is required text and not
            // unique here. IssuedAt and ExpiresAt are both non-null. Revocation is recorded in the
            // Revoked flag plus an optional RevokedReason, separately from the IsDeleted flag, so
            // a row can be revoked without being deleted and the reverse.
            migrationBuilder.CreateTable(
                name: "LicenseTokens",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: true),
                    TokenHash = table.Column<string>(type: "text", nullable: false),
                    IssuedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Revoked = table.Column<bool>(type: "boolean", nullable: false),
                    RevokedReason = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is keyed, so a search by TokenHash or InstallationId scans the
                    // table.
                    table.PrimaryKey("PK_LicenseTokens", x => x.Id);
                });

            // Event rows where GymId, InstallationId and ActorUserId are all optional, so an event
            // may name no gym, installation or user. EventType is required free text and Detail is
            // optional. OccurredAt is a required instant stored apart from CreatedAt, so the two
            // can hold different values.
            migrationBuilder.CreateTable(
                name: "LicenseEvents",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: true),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: true),
                    EventType = table.Column<string>(type: "text", nullable: false),
                    Detail = table.Column<string>(type: "text", nullable: true),
                    ActorUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    OccurredAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by Id only, so events for one installation are found by scanning
                    // InstallationId.
                    table.PrimaryKey("PK_LicenseEvents", x => x.Id);
                });

            // InstallationId and ValidatedAt are required. ClientClock is text, not a timestamp,
            // so the value is kept verbatim and cannot be compared with ValidatedAt in SQL without
            // parsing. ClientIp is text, not inet. Outcome is required free text, and PayloadJson
            // is optional text that is not validated as JSON.
            migrationBuilder.CreateTable(
                name: "InstallationValidations",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ValidatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ClientClock = table.Column<string>(type: "text", nullable: true),
                    ClientIp = table.Column<string>(type: "text", nullable: true),
                    Outcome = table.Column<string>(type: "text", nullable: false),
                    PayloadJson = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is keyed, so reading the validations of one installation by
                    // InstallationId scans the table.
                    table.PrimaryKey("PK_InstallationValidations", x => x.Id);
                });

            // Devices of an installation. DeviceId here is required text, while
            // CloudDeviceLogs.DeviceId is a nullable uuid. Matching rows across the two on that
            // column needs a cast and only works for text that parses as a uuid. IsOnline and the
            // free-text Status are separate columns, and LastHeartbeatAt stays null until first
            // set.
            migrationBuilder.CreateTable(
                name: "InstallationDevices",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeviceId = table.Column<string>(type: "text", nullable: false),
                    DeviceType = table.Column<string>(type: "text", nullable: true),
                    Label = table.Column<string>(type: "text", nullable: true),
                    FirmwareVersion = table.Column<string>(type: "text", nullable: true),
                    IsOnline = table.Column<bool>(type: "boolean", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: true),
                    LastHeartbeatAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // No uniqueness is declared on InstallationId with DeviceId, so the same
                    // device id can be registered twice for one installation.
                    table.PrimaryKey("PK_InstallationDevices", x => x.Id);
                });

            // GymId and FullName are required. BranchId, InstallationId, the contact fields,
            // Status and BirthDay are optional. BirthDay is a timestamp with time zone, so
            // PostgreSQL stores it as an instant normalised to UTC rather than as a calendar date.
            // LastSyncAt is kept separately from UpdatedAt.
            migrationBuilder.CreateTable(
                name: "CloudMembers",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: true),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    PhoneNumber = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: true),
                    BirthDay = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastSyncAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // CloudAttendanceLogs holds MemberId and CloudMemberId as plain uuid columns,
                    // and neither is enforced against this key.
                    table.PrimaryKey("PK_CloudMembers", x => x.Id);
                });

            // GymId, InstallationId, At, Level and Message are all required, and DeviceId is an
            // optional uuid. At is stored apart from CreatedAt, so the two may hold different
            // instants.
            migrationBuilder.CreateTable(
                name: "CloudDeviceLogs",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeviceId = table.Column<Guid>(type: "uuid", nullable: true),
                    At = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Level = table.Column<string>(type: "text", nullable: false),
                    Message = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is keyed, so filtering logs by InstallationId or At has no index to
                    // use.
                    table.PrimaryKey("PK_CloudDeviceLogs", x => x.Id);
                });

            // Attendance rows carry two optional member columns, MemberId and CloudMemberId, and
            // two time columns, the required At and the optional CheckInTime. The database keeps
            // no relation between either pair. Direction and Source are optional free text.
            // InstallationId is required, so every row names an installation.
            migrationBuilder.CreateTable(
                name: "CloudAttendanceLogs",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: false),
                    MemberId = table.Column<Guid>(type: "uuid", nullable: true),
                    At = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Direction = table.Column<string>(type: "text", nullable: true),
                    Source = table.Column<string>(type: "text", nullable: true),
                    CloudMemberId = table.Column<Guid>(type: "uuid", nullable: true),
                    CheckInTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by Id only, so lookups by member or by time range scan the table.
                    table.PrimaryKey("PK_CloudAttendanceLogs", x => x.Id);
                });

            // GymId, InstallationId, At and Outcome are required, while MemberId, GateId, BranchId
            // and Reason are optional. A row can therefore record an outcome with no member
            // attached.
            migrationBuilder.CreateTable(
                name: "CloudAccessLogs",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: false),
                    MemberId = table.Column<Guid>(type: "uuid", nullable: true),
                    GateId = table.Column<Guid>(type: "uuid", nullable: true),
                    At = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Outcome = table.Column<string>(type: "text", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // As with the other log tables, Id is the only key and no index covers GymId
                    // or At.
                    table.PrimaryKey("PK_CloudAccessLogs", x => x.Id);
                });

            // Most audit columns are optional, so any subset of actor, target, entity, network and
            // reconciliation details can be recorded. BeforeJson/AfterJson and OldValues/NewValues
            // are plain text, as are Ip, IpAddress and NetworkAddress. TwoFactorEnabled is a
            // nullable boolean, so it can be true, false or unknown. Sequence and
            // ReconciliationSequenceNumber are required 64-bit integers with no default or
            // identity, so the database neither generates them nor checks their order.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: true),
                    ActorUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ActorScope = table.Column<string>(type: "text", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Action = table.Column<string>(type: "text", nullable: false),
                    Target = table.Column<string>(type: "text", nullable: true),
                    TargetId = table.Column<Guid>(type: "uuid", nullable: true),
                    BeforeJson = table.Column<string>(type: "text", nullable: true),
                    AfterJson = table.Column<string>(type: "text", nullable: true),
                    Ip = table.Column<string>(type: "text", nullable: true),
                    EntityType = table.Column<string>(type: "text", nullable: true),
                    EntityId = table.Column<string>(type: "text", nullable: true),
                    EntityName = table.Column<string>(type: "text", nullable: true),
                    TableName = table.Column<string>(type: "text", nullable: true),
                    RecordId = table.Column<string>(type: "text", nullable: true),
                    AffectedRowKey = table.Column<string>(type: "text", nullable: true),
                    OldValues = table.Column<string>(type: "text", nullable: true),
                    NewValues = table.Column<string>(type: "text", nullable: true),
                    NetworkAddress = table.Column<string>(type: "text", nullable: true),
                    AddressFamily = table.Column<string>(type: "text", nullable: true),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    TwoFactorEnabled = table.Column<bool>(type: "boolean", nullable: true),
                    OperationId = table.Column<Guid>(type: "uuid", nullable: true),
                    Sequence = table.Column<long>(type: "bigint", nullable: false),
                    ReconciliationRunId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReconciliationSequenceNumber = table.Column<long>(type: "bigint", nullable: false),
                    ReconciliationEventType = table.Column<string>(type: "text", nullable: true),
                    ReconciliationRequestHash = table.Column<string>(type: "text", nullable: true),
                    ReconciliationMode = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is unique, so two rows may carry the same Sequence value.
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // Tokens stored per user. Value is the only nullable column, and UserId is not checked
            // against AspNetUsers.
            migrationBuilder.CreateTable(
                name: "AspNetUserTokens",
                schema: "cloud",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    LoginProvider = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key allows one row per (UserId, LoginProvider, Name). A second
                    // insert with an existing triple violates the key, so replacing a token means
                    // updating or deleting the old row. UserId leads the key, so its index also
                    // serves a lookup of all tokens of one user.
                    table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                });

            // Join table between users and roles. Both ids are required, and neither is checked
            // against its table.
            migrationBuilder.CreateTable(
                name: "AspNetUserRoles",
                schema: "cloud",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    RoleId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Because (UserId, RoleId) is the key, a user can hold a given role once, and
                    // adding the same pair again fails. The index is ordered by UserId first, so
                    // finding a user's roles uses it while finding a role's users does not.
                    table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                });

            // External login links. ProviderDisplayName is optional and UserId is required.
            migrationBuilder.CreateTable(
                name: "AspNetUserLogins",
                schema: "cloud",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "text", nullable: false),
                    ProviderKey = table.Column<string>(type: "text", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "text", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The key is (LoginProvider, ProviderKey) without UserId, so one external
                    // account can be linked to only one user across the table. Linking it to a
                    // second user fails with a key violation. Lookups of a user's logins by UserId
                    // are not covered by this index.
                    table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                });

            // The integer Id uses identity by default. PostgreSQL fills it from a sequence when an
            // insert omits it, but still accepts an explicit value. An explicit value does not
            // advance the sequence, so a later generated value may equal it and fail on the key.
            // Generated ids stop at the 32-bit limit of 2,147,483,647.
            migrationBuilder.CreateTable(
                name: "AspNetUserClaims",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ClaimType = table.Column<string>(type: "text", nullable: true),
                    ClaimValue = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the key, so one user may hold several rows with the same ClaimType and
                    // ClaimValue.
                    table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                });

            // Same layout as AspNetUserClaims, with RoleId in place of UserId and the same
            // identity-by-default integer Id.
            migrationBuilder.CreateTable(
                name: "AspNetRoleClaims",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RoleId = table.Column<Guid>(type: "uuid", nullable: false),
                    ClaimType = table.Column<string>(type: "text", nullable: true),
                    ClaimValue = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // RoleId is required but not checked against AspNetRoles, so claim rows remain
                    // if a role row is deleted.
                    table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                });

            // Codes for a gym with an optional branch. Code is required text and not unique here.
            // ExpiresAt is nullable, so a code may have no expiry instant. UsedByInstallationId,
            // UsedAt and UsedFromIp are independent nullable columns, so the database accepts any
            // combination of them being set. AllowRebind, IsRevoked and CreatedByUserId are
            // required.
            migrationBuilder.CreateTable(
                name: "ActivationCodes",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    Code = table.Column<string>(type: "text", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsRevoked = table.Column<bool>(type: "boolean", nullable: false),
                    AllowRebind = table.Column<bool>(type: "boolean", nullable: false),
                    UsedByInstallationId = table.Column<Guid>(type: "uuid", nullable: true),
                    UsedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UsedFromIp = table.Column<string>(type: "text", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // This is the last table created, so it is the first one Down drops.
                    table.PrimaryKey("PK_ActivationCodes", x => x.Id);
                });
        }

        /// <summary>
        /// Reverts Up by dropping all 28 tables in exactly the reverse of their creation order.
        /// With no foreign keys between them, no drop is blocked by another table, and the order
        /// simply mirrors Up. The "cloud" schema from EnsureSchema is not dropped, so it remains
        /// after Down. Each DropTable discards the table's rows, so rolling back past this
        /// migration removes every stored record in these tables.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // ActivationCodes goes first because Up created it last.
            migrationBuilder.DropTable(
                name: "ActivationCodes",
                schema: "cloud");

            // Role claims are dropped before AspNetRoles, keeping the reverse of Up's order.
            migrationBuilder.DropTable(
                name: "AspNetRoleClaims",
                schema: "cloud");

            // User claims go next; the identity sequence behind their Id is dropped along with the
            // table.
            migrationBuilder.DropTable(
                name: "AspNetUserClaims",
                schema: "cloud");

            // External login links are removed, and with them every ProviderKey-to-user mapping.
            migrationBuilder.DropTable(
                name: "AspNetUserLogins",
                schema: "cloud");

            // The user-role join table is dropped before either of the tables whose ids it holds.
            migrationBuilder.DropTable(
                name: "AspNetUserRoles",
                schema: "cloud");

            // Per-user tokens are the last of the Identity side tables dropped before the audit
            // and log tables.
            migrationBuilder.DropTable(
                name: "AspNetUserTokens",
                schema: "cloud");

            // Dropping AuditLogs removes the audit trail and all its rows; Down does not copy data
            // anywhere first.
            migrationBuilder.DropTable(
                name: "AuditLogs",
                schema: "cloud");

            // The access, attendance and device log tables go in the reverse of the order Up
            // created them.
            migrationBuilder.DropTable(
                name: "CloudAccessLogs",
                schema: "cloud");

            // Attendance rows, including both member id columns, are discarded with the table.
            migrationBuilder.DropTable(
                name: "CloudAttendanceLogs",
                schema: "cloud");

            // Device logs are dropped before CloudMembers and InstallationDevices, mirroring Up.
            migrationBuilder.DropTable(
                name: "CloudDeviceLogs",
                schema: "cloud");

            // CloudMembers is dropped after the attendance and access logs whose member columns
            // held its ids.
            migrationBuilder.DropTable(
                name: "CloudMembers",
                schema: "cloud");

            // InstallationDevices goes before InstallationValidations, the reverse of their
            // creation.
            migrationBuilder.DropTable(
                name: "InstallationDevices",
                schema: "cloud");

            // Validation records, including their stored client clock text, are removed here.
            migrationBuilder.DropTable(
                name: "InstallationValidations",
                schema: "cloud");

            // License events and then license tokens are dropped, while Installations still
            // exists.
            migrationBuilder.DropTable(
                name: "LicenseEvents",
                schema: "cloud");

            // Dropping LicenseTokens removes every stored TokenHash along with the revocation
            // flags.
            migrationBuilder.DropTable(
                name: "LicenseTokens",
                schema: "cloud");

            // Owner notifications are dropped before PaymentRequests, reversing Up.
            migrationBuilder.DropTable(
                name: "OwnerNotifications",
                schema: "cloud");

            // Payment requests and their review columns go before the notification and sync tables
            // created earlier in Up.
            migrationBuilder.DropTable(
                name: "PaymentRequests",
                schema: "cloud");

            // SuperAdminNotifications is dropped after OwnerNotifications and PaymentRequests,
            // reversing Up.
            migrationBuilder.DropTable(
                name: "SuperAdminNotifications",
                schema: "cloud");

            // SyncBatches is dropped before SyncQueueItems because Up created it after the queue.
            migrationBuilder.DropTable(
                name: "SyncBatches",
                schema: "cloud");

            // The queue goes next, taking any items still in it.
            migrationBuilder.DropTable(
                name: "SyncQueueItems",
                schema: "cloud");

            // AspNetRoles is dropped after every table that carries a RoleId column.
            migrationBuilder.DropTable(
                name: "AspNetRoles",
                schema: "cloud");

            // AspNetUsers is dropped after every table that carries a UserId column.
            migrationBuilder.DropTable(
                name: "AspNetUsers",
                schema: "cloud");

            // Installations is dropped after every table that carries an InstallationId column.
            migrationBuilder.DropTable(
                name: "Installations",
                schema: "cloud");

            // Invoices goes after PaymentRequests, whose InvoiceId column held its ids.
            migrationBuilder.DropTable(
                name: "Invoices",
                schema: "cloud");

            // GymBranches is dropped after every table with a BranchId column.
            migrationBuilder.DropTable(
                name: "GymBranches",
                schema: "cloud");

            // Subscriptions goes after Invoices, whose SubscriptionId column held its ids.
            migrationBuilder.DropTable(
                name: "Subscriptions",
                schema: "cloud");

            // Gyms is dropped after every table with a GymId column.
            migrationBuilder.DropTable(
                name: "Gyms",
                schema: "cloud");

            // SubscriptionPlans was created first, so it is dropped last, leaving only the empty
            // "cloud" schema behind.
            migrationBuilder.DropTable(
                name: "SubscriptionPlans",
                schema: "cloud");
        }
    }
}
