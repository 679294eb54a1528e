/*
 * Gives devices a nullable client_port column and creates client_listened_port_range to hold
 * start/end port pairs. Raw SQL then adds bounds and uniqueness constraints to listened_ports, the
 * new range table and devices. Down drops every constraint before it deletes the table and the
 * column.
 */
namespace Pellefen.PELNOTOR.Server.Services.Migrations.Migrations;

using FluentMigrator;

[Migration(202602121500, "client feature migration")]
public class ClienPortTableMigration : Migration
{
    public override void Up()
    {
        // The column is nullable, so existing device rows stay valid without a port.
        Alter.Table("devices")
            .AddColumn("client_port").AsInt32().Nullable();

        Create.Table("client_listened_port_range")
            .WithColumn("id").AsGuid().PrimaryKey()
            .WithColumn("start_port").AsInt32().NotNullable()
            .WithColumn("end_port").AsInt32().NotNullable();

        Execute.Sql(@"
                ALTER TABLE listened_ports
                ADD CONSTRAINT chk_listened_port_range
                CHECK (port >= 0 AND port <= 65535);
            ");

        Execute.Sql(@"
                ALTER TABLE listened_ports
                ADD CONSTRAINT uq_listened_port UNIQUE (port);
            ");

        // Because the check uses a strict start_port < end_port, a single-port range such as
        // 8000–8000 is rejected. Together with the two bounds, this keeps both ends within
        // 0–65535.
        Execute.Sql(@"
                ALTER TABLE client_listened_port_range
                ADD CONSTRAINT chk_external_port_range
                CHECK (start_port >= 0 AND end_port <= 65535 AND start_port < end_port);
            ");

        // Only identical pairs clash, so overlapping ranges such as 1000–2000 and 1500–2500 are
        // both accepted.
        Execute.Sql(@"
                ALTER TABLE client_listened_port_range
                ADD CONSTRAINT uq_client_port_range UNIQUE (start_port, end_port);
            ");

        // In PostgreSQL a unique constraint allows many NULLs, so any number of devices can have
        // no port while each set port stays unique.
        Execute.Sql(@"
                ALTER TABLE devices
                ADD CONSTRAINT uq_device_client_port UNIQUE (client_port);
            ");
    }

    public override void Down()
    {
        // IF EXISTS lets these drops succeed even when a constraint is already gone.
        Execute.Sql("ALTER TABLE devices DROP CONSTRAINT IF EXISTS uq_device_client_port;");
        Execute.Sql("ALTER TABLE listened_ports DROP CONSTRAINT IF EXISTS uq_listened_port;");
        Execute.Sql("ALTER TABLE listened_ports DROP CONSTRAINT IF EXISTS chk_listened_port_range;");
        Execute.Sql("ALTER TABLE client_listened_port_range DROP CONSTRAINT IF EXISTS chk_external_port_range;");
        Execute.Sql("ALTER TABLE client_listened_port_range DROP CONSTRAINT IF EXISTS uq_client_port_range;");

        Delete.Table("client_listened_port_range");
        Delete.Column("client_port").FromTable("devices");
    }
}
