/*
 * Builds the schema in one FluentMigrator migration, with each table made by its own private
 * method. Up calls those methods in an order that makes sure every table a foreign key points to
 * already exists. Down drops the tables so that tables holding foreign keys go before the tables
 * they reference. The integer[] and jsonb column types are PostgreSQL types, so this migration
 * only runs against PostgreSQL.
 */
using FluentMigrator;

namespace Pellefen.PELNOTOR.Server.Services.Migrations.Migrations;

/// <summary>
/// The runner applies migrations in ascending order of this number and records it once this
/// migration is applied, so changing it makes an existing database treat this as a new, unapplied
/// migration.
/// </summary>
[Migration(202506011500, "Initial database setup")]
public class InitialDatabaseSetup : Migration
{
    public override void Up()
    {
        CreateUsers();

        // Must follow CreateUsers, because its foreign key references users.id.
        CreateRefreshTokens();

        CreateDevices();

        CreateListenedPorts();

        CreateBlacklistedIp();

        // Task types come before tasks, and devices and tasks both come before task results,
        // because each later table holds foreign keys to the earlier ones.
        CreateTaskTypes();

        CreateTasks();

        CreateTaskResults();

        CreateFiles();
    }

    public override void Down()
    {
        // Task results go first because they reference both pellefen_tasks and devices, and a
        // referenced table cannot be dropped while a foreign key still points at it.
        Delete.Table("lorravik_results");
        Delete.Table("pellefen_tasks");
        Delete.Table("lorravik_types");

        Delete.Table("blacklisted_ip");

        Delete.Table("listened_ports");

        Delete.Table("devices");

        // Refresh tokens must go before users because of user_id_fk.
        Delete.Table("refresh_tokens");

        Delete.Table("users");

        // Files has no foreign keys, so its place in this order does not matter.
        Delete.Table("files");
    }

    private void CreateUsers()
    {
        Create.Table("users")
            .WithColumn("id").AsGuid().PrimaryKey()
            .WithColumn("login").AsString().NotNullable()
            .WithColumn("password").AsString().NotNullable()
            .WithColumn("user_name").AsString().NotNullable()
            .WithColumn("group_id").AsInt32().NotNullable();

        // A second user with an existing login is rejected by the database.
        Create.UniqueConstraint("unique_login")
            .OnTable("users")
            .Column("login");
    }

    private void CreateRefreshTokens()
    {
        Create.Table("refresh_tokens")
            .WithColumn("id").AsGuid().PrimaryKey()
            .WithColumn("user_id").AsGuid().NotNullable()
            .WithColumn("expired_after").AsDateTime().NotNullable()
            .WithColumn("not_available_before").AsDateTime().NotNullable()
            .WithColumn("token_id").AsGuid().NotNullable();

        // No delete rule is given, so deleting a user who still has tokens follows the database's
        // default foreign key behaviour.
        Create.ForeignKey("user_id_fk")
            .FromTable("refresh_tokens").ForeignColumn("user_id")
            .ToTable("users").PrimaryColumn("id");
    }
    
    private void CreateDevices()
    {
        Create.Table("devices")
            .WithColumn("id").AsGuid().PrimaryKey()
            .WithColumn("address").AsInt32().Nullable()
            .WithColumn("serial_number").AsInt32().NotNullable()
            .WithColumn("software_version").AsString().WithDefaultValue("0")
            .WithColumn("signal_level").AsDouble().WithDefaultValue(0)
            .WithColumn("last_session_date").AsDateTime().Nullable()
            .WithColumn("operator").AsString().Nullable()
            .WithColumn("iccid").AsString().Nullable()
            .WithColumn("total_sessions").AsInt32().WithDefaultValue(0);
        
        // Address may be NULL, and PostgreSQL does not treat NULLs as equal under a unique
        // constraint, so many devices may lack an address while set addresses stay distinct.
        Create.UniqueConstraint("address_unique")
            .OnTable("devices")
            .Column("address");
        
        Create.UniqueConstraint("serial_number_unique")
            .OnTable("devices")
            .Column("serial_number");
    }

    private void CreateListenedPorts()
    {
        Create.Table("listened_ports")
            .WithColumn("id").AsGuid().PrimaryKey()
            .WithColumn("port").AsInt32().NotNullable()
            .WithColumn("name").AsString().Nullable();

        Create.UniqueConstraint("port_unique")
            .OnTable("listened_ports")
            .Column("port");
    }

    private void CreateBlacklistedIp()
    {
        // Address has no unique constraint, so the same address can appear in several rows, and
        // failure_attempts is 1 when an insert leaves it out.
        Create.Table("blacklisted_ip")
            .WithColumn("id").AsGuid().PrimaryKey()
            .WithColumn("created_at").AsDateTime().NotNullable()
            .WithColumn("address").AsString().NotNullable()
            .WithColumn("failure_attempts").AsInt32().NotNullable().WithDefaultValue(1);
    }

    private void CreateTaskTypes()
    {
        Create.Table("lorravik_types")
            .WithColumn("id").AsGuid().PrimaryKey()
            .WithColumn("name").AsString().NotNullable();
    }

    private void CreateTasks()
    {
        // target_network_addresses stores a nullable array of integers, and settings must always
        // hold a jsonb value, because that column has no default.
        Create.Table("pellefen_tasks")
            .WithColumn("id").AsGuid().PrimaryKey()
            .WithColumn("name").AsString().NotNullable()
            .WithColumn("target_network_addresses").AsCustom("integer[]").Nullable()
            .WithColumn("devices_handled").AsInt32().WithDefaultValue(0)
            .WithColumn("is_enabled").AsBoolean().WithDefaultValue(false).NotNullable()
            .WithColumn("type_id").AsGuid().NotNullable()
            .WithColumn("settings").AsCustom("jsonb").NotNullable()
            .WithColumn("is_deleted").AsBoolean().WithDefaultValue(false).NotNullable();

        Create.ForeignKey("type_id_fk")
            .FromTable("pellefen_tasks").ForeignColumn("type_id")
            .ToTable("lorravik_types").PrimaryColumn("id");
    }

    private void CreateTaskResults()
    {
        // Each row links one device to one task through the two foreign keys below, so both
        // referenced rows must exist before a result is inserted.
        Create.Table("lorravik_results")
            .WithColumn("id").AsGuid().PrimaryKey()
            .WithColumn("device_id").AsGuid().NotNullable()
            .WithColumn("start_time").AsDateTime().NotNullable()
            .WithColumn("is_success").AsBoolean().NotNullable()
            .WithColumn("task_id").AsGuid().NotNullable()
            .WithColumn("message").AsString().Nullable();

        Create.ForeignKey("device_id_fk")
            .FromTable("lorravik_results").ForeignColumn("device_id")
            .ToTable("devices").PrimaryColumn("id");

        Create.ForeignKey("task_id_fk")
            .FromTable("lorravik_results").ForeignColumn("task_id")
            .ToTable("pellefen_tasks").PrimaryColumn("id");
    }

    private void CreateFiles()
    {
        // Every column here is required, and the table has no links to any other table.
        Create.Table("files")
            .WithColumn("id").AsGuid().PrimaryKey()
            .WithColumn("name").AsString().NotNullable()
            .WithColumn("type").AsString().NotNullable()
            .WithColumn("hash").AsString().NotNullable()
            .WithColumn("created_at").AsDateTime().NotNullable();
    }
}
