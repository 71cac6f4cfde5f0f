/*
 * Builds the id/value lists behind drop-down lists from the local repository: active companies,
 * active users with an email address, configuration items of a category, places filtered by
 * company and fill flags, and solver or user lists. Each member runs one query or user lookup and
 * maps each row to an InovaObject, usually with the row's id and name. An empty or null result
 * gives an empty list. Any exception is logged through PrilatixLogger under
 * "DeclaringType/MethodName" and turned into an empty list, so callers never see a throw. The
 * solver and user lists also append explicitly selected ids that the lookups did not return.
 */
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    /// <summary>
    /// Managing Local DB objects to use in Inovaobject class for Inova drop-down lists
    /// </summary>
    public static class InovaObjectManager
    {        
        /// <summary>
        /// Lists companies whose status is "A", one entry per row, with the company id as id and
        /// its name as value.
        /// </summary>
        public static List<InovaObject> Companies
        {
            get
            {
                // Inside a property getter, GetCurrentMethod reports the accessor name, so
                // failures here are logged as ".../get_Companies".
                try
                {
                    // Only id and name are selected because only those two columns are copied into
                    // the result.
                    var result = PrilatixRepository.Query<Company>("SELECT id, name FROM Company WHERE status = ? ",
                        new object[] { "A" });

                    if (result == null || result.Count == 0)
                        return new List<InovaObject>();

                    return (from obj in result
                        select new InovaObject()
                        {
                            id = obj.id,
                            value = obj.name
                        }).ToList();
                }
                catch (Exception ex)
                {
                    PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex, "", false);
                    return new List<InovaObject>();
                }
            }
        }

        /// <summary>
        /// Lists users with status "A" and a non-empty email; unlike the other members, value holds
        /// the email rather than the name, and extra user data travels in customFields.
        /// </summary>
        public static List<InovaObject> GetEmails
        {
            get
            {
                try
                {
                    // length(email) > 0 excludes users whose email is the empty string, so no
                    // blank address appears in the list.
                    var result = PrilatixRepository.Query<User>("SELECT * FROM User WHERE status = ? AND length(email) > ? ",
                        new object[] { "A", 0 });
                    if (result == null || result.Count == 0)
                        return new List<InovaObject>();
                    var emails = new List<InovaObject>();
                    foreach (var obj in result)
                    {
                        // customFields starts empty on every entry so the keys added below are
                        // never duplicated; Dictionary.Add would throw on a repeated key.
                        var email = new InovaObject()
                        {
                            id = obj.id,
                            value = obj.email,
                            customFields = new Dictionary<object, object>()
                        };

                        email.customFields.Add("type", obj.type);
                        email.customFields.Add("name", obj.name);
                        email.customFields.Add("isGroup", obj.Is_group);
                        // locked and auto are always false for entries built here; anything that
                        // sets them must do so after this method returns.
                        email.customFields.Add("locked", false);
                        email.customFields.Add("auto", false);

                        emails.Add(email);
                    }

                    return emails;
                }
                catch (Exception ex)
                {
                    PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex, "", false);
                    return new List<InovaObject>();
                }
            }
        }

        /// <summary>
        /// Returns configuration items of one category that are not deleted, optionally limited to
        /// one company and narrowed by an extra SQL fragment.
        /// </summary>
        public static List<InovaObject> GetCmdbCi(int category_id, int id_company = 0, bool firstEmpty = true, string customCon = "")
        {
            try
            {
                // The company filter is added only for a positive id; 0 or a negative value means
                // every company. Example: id_company 7 gives " AND company_id=7", id_company 0
                // gives nothing.
                var c = id_company > 0 ? " AND company_id=" + id_company : "";
                // customCon is appended verbatim after the deleted_at test, so it must start with
                // its own connector such as " AND ..." or " ORDER BY ..." to leave valid SQL. The
                // deleted_at test keeps only rows whose timestamp still equals 0001-01-01
                // 00:00:00, the DateTime.MinValue default.
                var result = PrilatixRepository.Query<CmdbCi>("SELECT id, name FROM CmdbCi WHERE category_id = ? " + c + " AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') " + customCon,
                    new object[] { category_id });
                // This return happens before the blank entry is added, so an empty query gives an
                // empty list even when firstEmpty is true.
                if (result == null || result.Count == 0)
                    return new List<InovaObject>();

                var finalResult = new List<InovaObject>();
                // The optional first entry has id 0 and an empty value, which gives the list a "no
                // selection" choice ahead of the real rows.
                if (firstEmpty)
                    finalResult.Add(new InovaObject()
                    {
                        id = 0,
                        value = ""
                    });

                finalResult.AddRange((from obj in result
                                      select new InovaObject()
                                      {
                                          id = obj.id,
                                          value = obj.name
                                      }).ToList());
                return finalResult;
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex, "", false);
                return new List<InovaObject>();
            }
        }

        /// <summary>
        /// Returns category 4 items that are not deleted and are travel-fill places. These are
        /// either shared ones owned by the admin company or ones owned by the given company.
        /// </summary>
        public static List<InovaObject> GetFillPlaces(int id_company, bool firstEmpty = true)
        {
            try
            {
                // The parameters bind in order: 4 to category_id, then the admin company id,
                // fill_travel and fill_shared for the first branch, then id_company and
                // fill_travel for the second. Example: admin company 1 and id_company 12 give
                // shared travel places of company 1 plus travel places of company 12.
                var result = PrilatixRepository.Query<CmdbCi>("SELECT id, name FROM CmdbCi WHERE category_id = ? " +
                    " AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') " +
                    " AND ( (company_id = ? AND fill_travel = ? AND fill_shared = ? ) OR (company_id = ? AND fill_travel = ?) )"
                    ,
                    new object[] { 4, PrilatixApp.Config.AdminCompanyId, true, true, id_company, true });

                if (result == null || result.Count == 0)
                    return new List<InovaObject>();

                var finalResult = new List<InovaObject>();
                if (firstEmpty)
                    finalResult.Add(new InovaObject()
                    {
                        id = 0,
                        value = ""
                    });

                finalResult.AddRange((from obj in result
                                      select new InovaObject()
                                      {
                                          id = obj.id,
                                          value = obj.name
                                      }).ToList());
                return finalResult;
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex, "", false);
                return new List<InovaObject>();
            }
        }

        /// <summary>
        /// Lists category 4 items that are not deleted and have fill_travel set, from any company.
        /// No blank entry is ever added here.
        /// </summary>
        public static List<InovaObject> GetFillPlacesAll()
        {
            try
            {
                // No company condition is applied, so every company's travel-fill places appear,
                // whether shared or not.
                var result = PrilatixRepository.Query<CmdbCi>("SELECT id, name FROM CmdbCi WHERE category_id = ? " +
                    " AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') " +
                    " AND (fill_travel = ? )"
                    ,
                    new object[] { 4, true });

                if (result == null || result.Count == 0)
                    return new List<InovaObject>();

                var finalResult = new List<InovaObject>();

                finalResult.AddRange((from obj in result
                                      select new InovaObject()
                                      {
                                          id = obj.id,
                                          value = obj.name
                                      }).ToList());
                return finalResult;
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex, "", false);
                return new List<InovaObject>();
            }
        }

        /// <summary>
        /// Lists every non-deleted category 4 item owned by one company, whatever its fill flags.
        /// </summary>
        public static List<InovaObject> GetPlaces(int id_company, bool firstEmpty = true)
        {
            try
            {
                // The company id is bound as a parameter here, unlike GetCmdbCi, which
                // concatenates it into the SQL text.
                var result = PrilatixRepository.Query<CmdbCi>("SELECT id, name FROM CmdbCi WHERE category_id = ? " +
                    " AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') " +
                    " AND company_id = ? ",
                    new object[] { 4, id_company });

                if (result == null || result.Count == 0)
                    return new List<InovaObject>();

                var finalResult = new List<InovaObject>();
                if (firstEmpty)
                    finalResult.Add(new InovaObject()
                    {
                        id = 0,
                        value = ""
                    });

                finalResult.AddRange((from obj in result
                                      select new InovaObject()
                                      {
                                          id = obj.id,
                                          value = obj.name
                                      }).ToList());
                return finalResult;
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex, "", false);
                return new List<InovaObject>();
            }
        }

        /// <summary>
        /// Keeps only the first branch of GetFillPlaces' condition: non-deleted category 4 items of
        /// the admin company with both fill_travel and fill_shared set.
        /// </summary>
        public static List<InovaObject> GetPlacesAll(bool firstEmpty = true)
        {
            try
            {
                var result = PrilatixRepository.Query<CmdbCi>("SELECT id, name FROM CmdbCi WHERE category_id = ? " +
                    " AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') " +
                    " AND ( (company_id = ? AND fill_travel = ? AND fill_shared = ? ) )"
                    ,
                    new object[] { 4, PrilatixApp.Config.AdminCompanyId, true, true });

                if (result == null || result.Count == 0)
                    return new List<InovaObject>();

                var finalResult = new List<InovaObject>();
                if (firstEmpty)
                    finalResult.Add(new InovaObject()
                    {
                        id = 0,
                        value = ""
                    });

                finalResult.AddRange((from obj in result
                                      select new InovaObject()
                                      {
                                          id = obj.id,
                                          value = obj.name
                                      }).ToList());
                return finalResult;
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex, "", false);
                return new List<InovaObject>();
            }
        }

        /// <summary>
        /// Lists solver-role groups, plus any selected ids not already among them, so a current
        /// selection can still be shown and picked.
        /// </summary>
        public static List<InovaObject> SolverGroups(int[] selectedSolvers)
        {
            try
            {
                List<User> users = new List<User>();
                // Groups come first, so the list order is groups from GetGroups, then the appended
                // selected entries in the order given.
                users.AddRange(User.GetGroups(User.Roles.Solver, true));
                if (selectedSolvers != null)
                    foreach (var selectedSolver in selectedSolvers)
                    {
                        // Id 0 is skipped and ids already present are not fetched again. A
                        // repeated id in selectedSolvers is therefore added only once, because
                        // after the first add, Any finds it.
                        if (selectedSolver != 0 && !users.Any(arg => arg.id == selectedSolver))
                        {
                            // Each missing id costs one repository lookup, and an id that resolves
                            // to null is silently left out.
                            var user = PrilatixRepository.GetItem<User>(selectedSolver);
                            if (user != null)
                                users.Add(user);
                        }
                    }

                if (users == null || users.Count == 0)
                    return new List<InovaObject>();

                return (from obj in users
                        select new InovaObject()
                        {
                            id = obj.id,
                            value = obj.name
                        }).ToList();
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex, "", false);
                return new List<InovaObject>();
            }
        }

        /// <summary>
        /// Like SolverGroups, but it also adds solver-role users, and the groups can be left out
        /// with withGroups false.
        /// </summary>
        public static List<InovaObject> Solvers(int[] selectedSolvers = null, bool withGroups = true)
        {
            try
            {
                List<User> users = new List<User>();
                if (withGroups)
                    users.AddRange(User.GetGroups(User.Roles.Solver, true));
                // Users are appended after any groups, so with withGroups true the order is
                // groups, users, then selected extras. No duplicate check runs between the groups
                // and users lists.
                users.AddRange(User.GetUsers(User.Roles.Solver));
                if (selectedSolvers != null)
                    foreach (var selectedSolver in selectedSolvers)
                    {
                        if (selectedSolver != 0 && !users.Any(arg => arg.id == selectedSolver))
                        {
                            var user = PrilatixRepository.GetItem<User>(selectedSolver);
                            if (user != null)
                                users.Add(user);
                        }
                    }

                if (users == null || users.Count == 0)
                    return new List<InovaObject>();

                return (from obj in users
                        select new InovaObject()
                        {
                            id = obj.id,
                            value = obj.name
                        }).ToList();
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex, "", false);
                return new List<InovaObject>();
            }
        }

        /// <summary>
        /// Builds the same list as Solvers but over all users and groups, then optionally keeps
        /// only the entries hasRole accepts.
        /// </summary>
        public static List<InovaObject> Users(int[] selectedSolvers = null, bool withGroups = true, Func<User, bool> hasRole = null)
        {
            try
            {
                List<User> users = new List<User>();
                if (withGroups)
                    users.AddRange(User.GetGroups(User.Roles.AllUsers, true));
                users.AddRange(User.GetUsers(User.Roles.AllUsers));
                if (selectedSolvers != null)
                    foreach (var selectedSolver in selectedSolvers)
                    {
                        // The selected-id parameter is named selectedSolvers here too, but any
                        // user id is accepted and fetched the same way.
                        if (selectedSolver != 0 && !users.Any(arg => arg.id == selectedSolver))
                        {
                            var user = PrilatixRepository.GetItem<User>(selectedSolver);
                            if (user != null)
                                users.Add(user);
                        }
                    }

                if (users == null || users.Count == 0)
                    return new List<InovaObject>();

                // The role filter runs after the selected ids are appended, so a selected user
                // that hasRole rejects is dropped from the result as well.
                if (hasRole != null)
                    users = users.Where(arg => hasRole(arg)).ToList();

                return (from obj in users
                        select new InovaObject()
                        {
                            id = obj.id,
                            value = obj.name
                        }).ToList();
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex, "", false);
                return new List<InovaObject>();
            }
        }
    }
}
