/*
 * Adds an ascending index on devices.client_port and a PL/pgSQL function that returns the lowest
 * port in an inclusive range that no device holds. Up creates the index before the function, and
 * Down removes them in reverse order.
 */
namespace Pellefen.PELNOTOR.Server.Services.Migrations.Migrations;

using FluentMigrator;

[Migration(202603181501, "add find first free client port function with index")]
public class AddFindFirstFreeClientPortFunction : Migration
{
    public override void Up()
    {
        Create.Index("IX_devices_client_port_function")
            .OnTable("devices")
            .OnColumn("client_port").Ascending();

        // The recursive CTE lists every port from start_port to end_port, and the left join keeps
        // only ports with no matching device. For example, with range 5000–5002 and devices on
        // 5000 and 5001, the result is 5002; if every port is taken, MIN over no rows returns
        // NULL.
        Execute.Sql(@"
    CREATE OR REPLACE FUNCTION find_first_free_client_port_in_range(
        start_port INTEGER,
        end_port INTEGER
    )
    RETURNS INTEGER
    LANGUAGE plpgsql
    AS $$
    DECLARE
        free_port INTEGER;
    BEGIN
        WITH RECURSIVE port_range AS (
            SELECT start_port AS port
            UNION ALL
            SELECT port + 1
            FROM port_range
            WHERE port + 1 <= end_port
        ),
        used_ports AS (
            SELECT client_port
            FROM devices
            WHERE client_port BETWEEN start_port AND end_port
        )
        SELECT MIN(pr.port) INTO free_port
        FROM port_range pr
        LEFT JOIN used_ports up ON up.client_port = pr.port
        WHERE up.client_port IS NULL;

        RETURN free_port;
    END;
    $$;
");
    }

    public override void Down()
    {
        // DROP FUNCTION needs the argument types to find this overload.
        Execute.Sql("DROP FUNCTION IF EXISTS find_first_free_client_port_in_range(INTEGER, INTEGER);");
        Delete.Index("IX_devices_client_port_function").OnTable("devices");
    }
}
