/*
 * Builds the whole database schema and removes it again. Projects are the root: custom fields,
 * import batches, templates, records and print jobs belong to them, while printer profiles and
 * key-value settings stand alone. Up creates parents before children, so each foreign key points
 * at a table that already exists, and then adds the indexes. Down drops children before their
 * parents. Deleting a project cascades to everything it owns, while deleting an import batch or a
 * template only clears the link held by records or print jobs. Guids and times are stored as text,
 * flags and type or status codes as integers, and millimetre values as reals.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GarnoTra.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Has no foreign keys, so it can come first. Dpi and the X and Y offsets in
            // millimetres are kept per profile, and the unique index further down stops two
            // profiles from sharing a Name.
            migrationBuilder.CreateTable(
                name: "PrinterProfiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    SystemPrinterName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    AdapterKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Dpi = table.Column<int>(type: "INTEGER", nullable: false),
                    DuplexVerified = table.Column<bool>(type: "INTEGER", nullable: false),
                    OffsetXMm = table.Column<double>(type: "REAL", nullable: false),
                    OffsetYMm = table.Column<double>(type: "REAL", nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrinterProfiles", x => x.Id);
                });

            // Must exist before every project-owned table. The 120-character Name limit matches
            // ProjectRules.MaxNameLength.
            migrationBuilder.CreateTable(
                name: "Projects",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Projects", x => x.Id);
                });

            // Keyed by its text Key rather than a Guid, so each setting name has one row; Value
            // may be null.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Key);
                });

            // Holds a project's field definitions; the unique index on ProjectId and Key further
            // down stops one project from defining a key twice.
            migrationBuilder.CreateTable(
                name: "CustomFields",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    DataType = table.Column<int>(type: "INTEGER", nullable: false),
                    IsRequired = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomFields", x => x.Id);
                    // Cascade: deleting a project deletes its field definitions as well.
                    table.ForeignKey(
                        name: "FK_CustomFields_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per import, with counts of rows read, imported and rejected; the worksheet
            // name is optional.
            migrationBuilder.CreateTable(
                name: "ImportBatches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceFileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: false),
                    WorksheetName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    RowsRead = table.Column<int>(type: "INTEGER", nullable: false),
                    RowsImported = table.Column<int>(type: "INTEGER", nullable: false),
                    RowsRejected = table.Column<int>(type: "INTEGER", nullable: false),
                    ImportedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImportBatches", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ImportBatches_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Card size and orientation sit in columns next to ContentJson, which holds the
            // template's content as required text; SchemaVersion is stored for each row.
            migrationBuilder.CreateTable(
                name: "Templates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    WidthMm = table.Column<double>(type: "REAL", nullable: false),
                    HeightMm = table.Column<double>(type: "REAL", nullable: false),
                    Orientation = table.Column<int>(type: "INTEGER", nullable: false),
                    ContentJson = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Templates", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Templates_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // All field values go into the one FieldsJson column, not into a column per field, so
            // defining a new custom field needs no schema change. PhotoPath and DisplayName may be
            // null; ExternalId may not.
            migrationBuilder.CreateTable(
                name: "Records",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExternalId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    FieldsJson = table.Column<string>(type: "TEXT", nullable: false),
                    PhotoPath = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    PrintStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    ImportBatchId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Records", x => x.Id);
                    // SetNull: deleting an import batch keeps its records and only clears
                    // ImportBatchId, which is why that column is nullable.
                    table.ForeignKey(
                        name: "FK_Records_ImportBatches_ImportBatchId",
                        column: x => x.ImportBatchId,
                        principalTable: "ImportBatches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // A record has two links to a project's data, but deleting the project still
                    // deletes its records through this cascade.
                    table.ForeignKey(
                        name: "FK_Records_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created last, because it refers to both Projects and Templates. CompletedUtc stays
            // null until it is set, and ErrorMessage holds up to 2000 characters.
            migrationBuilder.CreateTable(
                name: "PrintJobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TemplateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PrinterName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CardsRequested = table.Column<int>(type: "INTEGER", nullable: false),
                    CardsSubmitted = table.Column<int>(type: "INTEGER", nullable: false),
                    CardsFailed = table.Column<int>(type: "INTEGER", nullable: false),
                    IsTestPrint = table.Column<bool>(type: "INTEGER", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CompletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrintJobs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PrintJobs_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull keeps a job's history when its template is deleted. The printer is
                    // kept as text in PrinterName rather than as a link to PrinterProfiles, so a
                    // job still names its printer after the profile is gone.
                    table.ForeignKey(
                        name: "FK_PrintJobs_Templates_TemplateId",
                        column: x => x.TemplateId,
                        principalTable: "Templates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Allows a key once per project while other projects reuse it. Because ProjectId comes
            // first, this index also serves lookups by project, which is why CustomFields has no
            // separate ProjectId index.
            migrationBuilder.CreateIndex(
                name: "IX_CustomFields_ProjectId_Key",
                table: "CustomFields",
                columns: new[] { "ProjectId", "Key" },
                unique: true);

            // Serves finding a project's batches and the cascade that runs when a project is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ImportBatches_ProjectId",
                table: "ImportBatches",
                column: "ProjectId");

            // The database refuses a second profile with the same Name.
            migrationBuilder.CreateIndex(
                name: "IX_PrinterProfiles_Name",
                table: "PrinterProfiles",
                column: "Name",
                unique: true);

            // Lets jobs be ordered or filtered by creation time without reading the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_PrintJobs_CreatedUtc",
                table: "PrintJobs",
                column: "CreatedUtc");

            migrationBuilder.CreateIndex(
                name: "IX_PrintJobs_ProjectId",
                table: "PrintJobs",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_PrintJobs_TemplateId",
                table: "PrintJobs",
                column: "TemplateId");

            // Lets project lists filter on the archived flag.
            migrationBuilder.CreateIndex(
                name: "IX_Projects_IsArchived",
                table: "Projects",
                column: "IsArchived");

            // Lets project lists be ordered by their last change.
            migrationBuilder.CreateIndex(
                name: "IX_Projects_UpdatedUtc",
                table: "Projects",
                column: "UpdatedUtc");

            // Also serves the SetNull that runs on records when an import batch is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Records_ImportBatchId",
                table: "Records",
                column: "ImportBatchId");

            // The same ExternalId may appear once in each project; a second record with that ID in
            // the same project fails at the database.
            migrationBuilder.CreateIndex(
                name: "IX_Records_ProjectId_ExternalId",
                table: "Records",
                columns: new[] { "ProjectId", "ExternalId" },
                unique: true);

            // ProjectId comes first and PrintStatus second, so a project's records can be counted
            // or listed by print status from one index. It also covers lookups by ProjectId alone,
            // which is why Records has no separate ProjectId index.
            migrationBuilder.CreateIndex(
                name: "IX_Records_ProjectId_PrintStatus",
                table: "Records",
                columns: new[] { "ProjectId", "PrintStatus" });

            // Serves listing a project's templates and the cascade when the project is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Templates_ProjectId",
                table: "Templates",
                column: "ProjectId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each table is dropped before any table it points at, so CustomFields, PrintJobs and
            // Records go before Templates, ImportBatches and Projects.
            migrationBuilder.DropTable(
                name: "CustomFields");

            migrationBuilder.DropTable(
                name: "PrinterProfiles");

            migrationBuilder.DropTable(
                name: "PrintJobs");

            migrationBuilder.DropTable(
                name: "Records");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "Templates");

            migrationBuilder.DropTable(
                name: "ImportBatches");

            // Goes last, because every project-owned table refers to it.
            migrationBuilder.DropTable(
                name: "Projects");
        }
    }
}
