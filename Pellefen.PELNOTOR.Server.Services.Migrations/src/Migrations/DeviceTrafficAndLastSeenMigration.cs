/*
 * Adds a byte counter and a nullable last-seen timestamp to devices, plus a check that the counter
 * is never negative. Down drops the check before removing both columns.
 */
namespace Pellefen.PELNOTOR.Server.Services.Migrations.Migrations;

using FluentMigrator;

[Migration(202602191500, "device last seen and consumed traffic feature migration")]
public class DeviceTrafficAndLastSeenMigration : Migration
{
    public override void Up()
    {
        // The default of 0 fills existing rows, so they already satisfy the non-negative check
        // added below.
        Alter.Table("devices")
            .AddColumn("traffic_bytes").AsInt64().WithDefaultValue(0);

        Alter.Table("devices")
            .AddColumn("last_seen_date").AsDateTime().Nullable();

        Execute.Sql(@"
            ALTER TABLE devices
            ADD CONSTRAINT chk_devices_traffic_non_negative
            CHECK (traffic_bytes >= 0);
        ");
    }

    public override void Down()
    {
        // The check goes first, before its column is deleted.
        Execute.Sql(@"
            ALTER TABLE devices 
            DROP CONSTRAINT IF EXISTS chk_devices_traffic_non_negative;
        ");

        Delete.Column("traffic_bytes").FromTable("devices");
        Delete.Column("last_seen_date").FromTable("devices");
    }
}
