/*
 * Reads SSIS project and package payloads as byte arrays from the SSISDB catalog. The constructor
 * points the connection string at SSISDB, and that string is the only state the methods share.
 * Each call opens its own connection. A project payload comes from catalog.get_project and throws
 * when nothing usable comes back. A package payload comes from an internal version table whose
 * schema is probed first, and it returns null rather than throwing when the package cannot be
 * found.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using SsmsPygmyExtension.Core.Abstractions;
using SsmsPygmyExtension.Core.Models;

namespace SsmsPygmyExtension.Catalog
{
    public sealed class SsisCatalogSqlPayloadProvider
        : IProjectPayloadProvider, IInternalPackagePayloadProvider
    {
        /// <summary>
        /// Uses the documented catalog procedure, so the project lookup does not depend on the
        /// internal tables.
        /// </summary>
        private const string ProjectPayloadSql = @"
EXEC [SSISDB].[catalog].[get_project]
    @folder_name = @folder_name,
    @project_name = @project_name;";

        private const string InternalPackagePayloadSql = @"
DECLARE @result varbinary(max) = NULL;
DECLARE @candidateA nvarchar(260) = @package_name_exact;
DECLARE @candidateB nvarchar(260) = @package_name_without_extension;

BEGIN TRY
    IF OBJECT_ID(N'[SSISDB].[internal].[object_versions]', N'U') IS NOT NULL
       AND COL_LENGTH(N'[SSISDB].[internal].[object_versions]', N'object_name') IS NOT NULL
       AND COL_LENGTH(N'[SSISDB].[internal].[object_versions]', N'project_id') IS NOT NULL
       AND COL_LENGTH(N'[SSISDB].[internal].[object_versions]', N'object_version_lsn') IS NOT NULL
    BEGIN
        DECLARE @dataColumn sysname =
            CASE
                WHEN COL_LENGTH(N'[SSISDB].[internal].[object_versions]', N'object_data') IS NOT NULL THEN N'object_data'
                WHEN COL_LENGTH(N'[SSISDB].[internal].[object_versions]', N'package_data') IS NOT NULL THEN N'package_data'
                ELSE NULL
            END;

        IF @dataColumn IS NOT NULL
        BEGIN
            DECLARE @sql nvarchar(max) = N'
SELECT TOP (1) @payloadOut = ov.' + QUOTENAME(@dataColumn) + N'
FROM [SSISDB].[internal].[object_versions] ov
INNER JOIN [SSISDB].[catalog].[projects] p ON p.project_id = ov.project_id
INNER JOIN [SSISDB].[catalog].[folders] f ON f.folder_id = p.folder_id
WHERE f.name = @folder_name
  AND p.name = @project_name
  AND (
       ov.object_name = @candidateA
       OR ov.object_name = @candidateB
  )
ORDER BY ov.object_version_lsn DESC;';

            EXEC sys.sp_executesql
                @sql,
                N'@folder_name nvarchar(128), @project_name nvarchar(128), @candidateA nvarchar(260), @candidateB nvarchar(260), @payloadOut varbinary(max) OUTPUT',
                @folder_name = @folder_name,
                @project_name = @project_name,
                @candidateA = @candidateA,
                @candidateB = @candidateB,
                @payloadOut = @result OUTPUT;
        END
    END
END TRY
BEGIN CATCH
    SET @result = NULL;
END CATCH;

SELECT @result;";

        /// <summary>
        /// Already rewritten by the constructor to target SSISDB.
        /// </summary>
        private readonly string _connectionString;

        public SsisCatalogSqlPayloadProvider(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("Connection string is required.", nameof(connectionString));
            }

            // The builder parses the input, and a malformed string throws here. Forcing
            // InitialCatalog replaces any database the caller named, so the batches always run
            // against SSISDB.
            var builder = new SqlConnectionStringBuilder(connectionString)
            {
                InitialCatalog = "SSISDB"
            };

            _connectionString = builder.ConnectionString;
        }

        public async Task<byte[]> GetProjectPayloadAsync(
            SsisCatalogNodeContext context,
            CancellationToken cancellationToken)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                using (var command = new SqlCommand(ProjectPayloadSql, connection)
                {
                    CommandType = CommandType.Text,
                    CommandTimeout = 30
                })
                {
                    // The 128 length mirrors the nvarchar(128) parameters that the SQL text
                    // declares.
                    command.Parameters.Add("@folder_name", SqlDbType.NVarChar, 128).Value = context.FolderName;
                    command.Parameters.Add("@project_name", SqlDbType.NVarChar, 128).Value = context.ProjectName;

                    var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                    // A DBNull, a non-binary value or a zero-length array all fall through to the
                    // exception below.
                    if (result is byte[] payload && payload.Length > 0)
                    {
                        return payload;
                    }
                }
            }

            // Also reached when the procedure returns no rows, because ExecuteScalarAsync then
            // yields null.
            throw new InvalidOperationException(
                $"catalog.get_project did not return payload for '{context.FolderName}/{context.ProjectName}'.");
        }

        public async Task<byte[]?> TryGetPackagePayloadAsync(
            SsisCatalogNodeContext context,
            CancellationToken cancellationToken)
        {
            // Returns null without opening a connection for a null, empty or whitespace package
            // name.
            if (string.IsNullOrWhiteSpace(context.PackageName))
            {
                return null;
            }

            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                // Uses a shorter timeout than the project query, since this lookup is best-effort.
                using (var command = new SqlCommand(InternalPackagePayloadSql, connection)
                {
                    CommandType = CommandType.Text,
                    CommandTimeout = 20
                })
                {
                    // Passing both forms lets the query match stored names with or without the
                    // extension. For example, "Load.dtsx" gives "Load", and "LOAD.DTSX" gives
                    // "LOAD" because the check ignores case. "Load" stays unchanged, so both
                    // candidates are then equal.
                    var exact = context.PackageName;
                    var withoutExtension = exact.EndsWith(".dtsx", StringComparison.OrdinalIgnoreCase)
                        ? exact.Substring(0, exact.Length - ".dtsx".Length)
                        : exact;

                    command.Parameters.Add("@folder_name", SqlDbType.NVarChar, 128).Value = context.FolderName;
                    command.Parameters.Add("@project_name", SqlDbType.NVarChar, 128).Value = context.ProjectName;
                    command.Parameters.Add("@package_name_exact", SqlDbType.NVarChar, 260).Value = exact;
                    command.Parameters.Add("@package_name_without_extension", SqlDbType.NVarChar, 260).Value = withoutExtension;

                    // The batch always selects one value. A NULL arrives as DBNull, and the
                    // as-cast turns it into null.
                    return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as byte[];
                }
            }
        }
    }
}
