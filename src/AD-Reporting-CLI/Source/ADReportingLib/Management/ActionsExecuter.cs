/*
 * Runs a list of management actions against each object a query returns, using one LDAP
 * connection, and reports the counts. ADQuery opens the connection and fetches the rows, and each
 * row's DN is passed to every action in turn. An exception marks the object as failed but does not
 * stop the remaining actions or objects. Each failure is logged, and each failed object is counted
 * and listed by DN.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices.Protocols;
using ADCommon.Tracing;
using ADReportingLib.ActiveDirectory;
using ADReportingLib.Configuration;

namespace ADReportingLib.Management
{
    public static class ActionsExecuter
    {
        /// <summary>
        /// Runs every action on every object of the query's report; an object fails when any action on it fails
        /// </summary>
        public static void ExecuteActions(QueryInfo queryInfo, List<Actions.Action> actions, ColumnsSettings columnsSettings,
                                          out int objectsCount, out int successCount, out int permissionFailedCount,
                                          out int failedCount, out List<string> failedNames)
        {
            // objectsCount ends equal to successCount plus failedCount, and permissionFailedCount
            // never exceeds failedCount.
            objectsCount = successCount = permissionFailedCount = failedCount = 0;
            failedNames = new List<string>();

            // This one connection serves both the query and every action, and it is disposed after
            // the last row.
            using (var connection = ADQuery.Connect(queryInfo))
            {
                foreach (DataRowView row in ADQuery.GetData(queryInfo, columnsSettings, connection))
                {
                    var dn = (string)row[ADQuery.DNColumn];
                    var failed = false;
                    var permissionFailed = false;
                    objectsCount++;

                    foreach (var action in actions)
                    {
                        try
                        {
                            action.Execute(connection, dn);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, action.GetType().Name + " " + dn);
                            failed = true;
                            // An object counts as a permission failure when any of its failed
                            // actions returned InsufficientAccessRights; for any other exception
                            // type the null-conditional chain leaves the flag unchanged.
                            permissionFailed |= (ex as DirectoryOperationException)?.Response?.ResultCode == ResultCode.InsufficientAccessRights;
                        }
                    }

                    if (failed)
                    {
                        failedCount++;
                        failedNames.Add(dn);
                        if (permissionFailed) permissionFailedCount++;
                    }
                    else
                    {
                        successCount++;
                    }
                }
            }
        }
    }
}
