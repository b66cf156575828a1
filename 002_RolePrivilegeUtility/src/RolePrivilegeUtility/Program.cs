/*
 * Connects to an Xrm organization service using appSettings values, finds privileges whose names
 * contain xrmlog_errorlog plus prvReadxrmlog_logconfiguration, and grants the create, write and
 * read ones at global depth to every role not named System Administrator or System Customizer.
 * Main reads the settings, gets a proxy from GetOrganizationService chosen by installation type,
 * runs the privilege and role queries, then loops roles by privileges and executes one
 * AddPrivilegesRoleRequest per matching pair. A failed single grant is written to standard error
 * and sets Environment.ExitCode to 1 while the loop goes on; any other exception ends the run with
 * exit code 1.
 */
using System;
using System.Configuration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel.Description;
using Microsoft.Crm.Sdk.Messages;


namespace RolePrivilegeUtility
{
    class Program
    {
        static void Main(string[] args)
        {
            // The outer try also catches setup failures: a missing installationtype setting makes
            // crmType.Equals throw, and an unrecognized type leaves the proxy null so the first
            // RetrieveMultiple throws, both landing in the final catch.
            try
            {
                //Create Organization Servie Object
                string _orgServiceUrl = ConfigurationManager.AppSettings["orgserviceurl"];
                // A missing key yields null here; username and password are used by all three
                // installation types.
                string _userName = ConfigurationManager.AppSettings["username"];
                string _password = ConfigurationManager.AppSettings["password"];
                // Read for every type but only passed to the proxy when installationtype is ifd.
                string homeRealmUrl = ConfigurationManager.AppSettings["homerealmurl"];
                string _installationType = ConfigurationManager.AppSettings["installationtype"];

                IOrganizationService crmService = GetOrganizationService(_userName, _password, _installationType, _orgServiceUrl, homeRealmUrl);
                
                //Fetch privilege to assign to security role
                QueryExpression query = new QueryExpression("privilege");
                // All columns are fetched, though the loop below reads only the name attribute and
                // the record Id.
                query.ColumnSet = new ColumnSet(true);
                // With Or, a privilege matches either condition. The Like pattern with % on both
                // sides matches any name containing xrmlog_errorlog, such as
                // prvCreatexrmlog_errorlog or prvDeletexrmlog_errorlog.
                query.Criteria.FilterOperator = LogicalOperator.Or;
                query.Criteria.AddCondition(new ConditionExpression("name", ConditionOperator.Like, "%xrmlog_errorlog%"));
                query.Criteria.AddCondition(new ConditionExpression("name", ConditionOperator.Equal, "prvReadxrmlog_logconfiguration"));
                EntityCollection privilegeResult = crmService.RetrieveMultiple(query);

                //Fetch security roles to assign privilege to.
                query = new QueryExpression("role");
                query.ColumnSet.AddColumn("name");
                // NotIn takes both names as values, so every role whose name differs from both is
                // returned.
                query.Criteria.AddCondition(new ConditionExpression("name", ConditionOperator.NotIn, "System Administrator", "System Customizer"));
                EntityCollection roleResult = crmService.RetrieveMultiple(query);

                Console.WriteLine("Assigning security privilege to security roles for logging operation.");

                //Iterate over security roles
                foreach (Entity role in roleResult.Entities)
                {
                    //Iterate over security privileges
                    foreach (Entity privilege in privilegeResult.Entities)
                    {
                        // Exact-name cases decide what is granted: matches from the Like filter
                        // such as delete, append or assign privileges fall through to default and
                        // are skipped.
                        switch ((string)privilege["name"])
                        {
                            case "prvCreatexrmlog_errorlog":
                                // Each role and privilege pair gets its own request; with 10 roles
                                // and the four named privileges found, the loops execute 40
                                // requests.
                                AddPrivilegesRoleRequest privilegeRequestCreate = new AddPrivilegesRoleRequest
                                {
                                    RoleId = role.Id,
                                    Privileges = new RolePrivilege[]{
                                    new RolePrivilege(){
                                            // Global depth gives the role access to matching
                                            // records across the whole organization, not only the
                                            // user's own or business unit's.
                                            Depth = Microsoft.Crm.Sdk.Messages.PrivilegeDepth.Global,
                                            PrivilegeId = privilege.Id
                                        }
                                    }
                                };
                                // The inner try keeps one failed grant from stopping the remaining
                                // pairs.
                                try
                                {
                                    crmService.Execute(privilegeRequestCreate);
                                }
                                catch (Exception ex)
                                {
                                    Console.Error.WriteLine("Could not add {0} to role {1}: {2}", privilege["name"], role.GetAttributeValue<string>("name"), ex.Message);
                                    // ExitCode is never reset, so a single failure marks the whole
                                    // run as failed.
                                    Environment.ExitCode = 1;
                                }
                                break;
                            // Builds the same request as the create case; the separate labels only
                            // control which names are granted.
                            case "prvWritexrmlog_errorlog":
                                AddPrivilegesRoleRequest privilegeRequestUpdate = new AddPrivilegesRoleRequest
                                {
                                    RoleId = role.Id,
                                    Privileges = new RolePrivilege[]{
                                        new RolePrivilege(){
                                                Depth = Microsoft.Crm.Sdk.Messages.PrivilegeDepth.Global,
                                                PrivilegeId = privilege.Id
                                            }
                                        }
                                };
                                try
                                {
                                    crmService.Execute(privilegeRequestUpdate);
                                }
                                catch (Exception ex)
                                {
                                    Console.Error.WriteLine("Could not add {0} to role {1}: {2}", privilege["name"], role.GetAttributeValue<string>("name"), ex.Message);
                                    Environment.ExitCode = 1;
                                }
                                break;
                            case "prvReadxrmlog_errorlog":
                            // Stacked labels share one body, so both read privileges are granted
                            // the same way.
                            case "prvReadxrmlog_logconfiguration":
                                AddPrivilegesRoleRequest privilegeRequestRead = new AddPrivilegesRoleRequest
                                {
                                    RoleId = role.Id,
                                    Privileges = new RolePrivilege[]{
                                    new RolePrivilege(){
                                            Depth = Microsoft.Crm.Sdk.Messages.PrivilegeDepth.Global,
                                            PrivilegeId = privilege.Id
                                        }
                                    }
                                };
                                try
                                {
                                    crmService.Execute(privilegeRequestRead);
                                }
                                catch (Exception ex)
                                {
                                    Console.Error.WriteLine("Could not add {0} to role {1}: {2}", privilege["name"], role.GetAttributeValue<string>("name"), ex.Message);
                                    Environment.ExitCode = 1;
                                }
                                break;
                            default: break;
                        }
                    }
                }

                // The summary is picked from ExitCode, which the per-grant catches set to 1 on any
                // failure.
                Console.WriteLine(Environment.ExitCode == 0 ? "Operation Completed..." : "Operation Completed with errors, see above.");
                // Blocks until console input arrives before exit; the outer catch path skips this
                // wait.
                Console.Read();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Privileges were not assigned: {0}", ex.Message);
                Environment.ExitCode = 1;
            }
        }


        /// <summary>
        /// Returns instance of IOrganizationService
        /// </summary>
        /// <param name="userName">Username of the target server</param>
        /// <param name="password">Password of the target server</param>
        /// <param name="crmType">Installation type of target server</param>
        /// <param name="url">Service URL of the target server</param>
        /// <param name="homeRealmUrl">Home realm URL of the target server (IFD installation only)</param>
        /// <returns>Instance of IOrganizationService if successful</returns>
        private static IOrganizationService GetOrganizationService(String userName, String password, String crmType, String url, String homeRealmUrl)
        {
            // Stays null when crmType matches none of onprem, office365 or ifd, compared
            // case-insensitively.
            OrganizationServiceProxy _serviceProxy = null;
            if (crmType.Equals("onprem", StringComparison.OrdinalIgnoreCase))
            {
                ClientCredentials _credentials = new ClientCredentials();
                _credentials.UserName.UserName = userName;
                _credentials.UserName.Password = password;
                // On-premises connects straight to the service URL with username and password and
                // no home realm.
                _serviceProxy = new OrganizationServiceProxy(new Uri(url), null, _credentials, null);
            }
            if (crmType.Equals("office365", StringComparison.OrdinalIgnoreCase))
            {
                // CreateManagement reads the service's endpoint metadata from the URL so
                // Authenticate can obtain a security token for the cloud sign-in.
                IServiceManagement<IOrganizationService> serviceManagement =
                    ServiceConfigurationFactory.CreateManagement<IOrganizationService>(new Uri(url));

                AuthenticationCredentials authCredentials = new AuthenticationCredentials();
                authCredentials.ClientCredentials.UserName.UserName = userName;
                authCredentials.ClientCredentials.UserName.Password = password;

                AuthenticationCredentials endingCredentials = serviceManagement.Authenticate(authCredentials);
                // The proxy is built from the returned token response rather than from raw
                // credentials.
                _serviceProxy = new OrganizationServiceProxy(serviceManagement, endingCredentials.SecurityTokenResponse);
            }
            if (crmType.Equals("ifd", StringComparison.OrdinalIgnoreCase))
            {
                ClientCredentials _credentials = new ClientCredentials();
                _credentials.UserName.UserName = userName;
                _credentials.UserName.Password = password;
                // IFD also passes the home realm URL; a missing homerealmurl setting makes new Uri
                // throw here.
                _serviceProxy = new OrganizationServiceProxy(new Uri(url), new Uri(homeRealmUrl), _credentials, null);                
            }
            // Returns null for an unrecognized installation type, which Main does not check before
            // querying.
            return _serviceProxy;
        }
    }
}
