/*
 * Works out which solvers, and in group mode which solver groups, a request may be assigned to
 * from category area settings and the current user's roles. Each mode pairs two methods.
 * SetSolver_GroupOff and SetSolver_GroupOn pick the applicable settings and preset defaults on new
 * requests. SolverGroupOff and SolverGroupOn call them and filter the candidate lists. The
 * filtering methods also mutate the request, resetting id_solver, and in group mode
 * solver_group_id, to 0 when the current value is not among the candidates they return. Role
 * checks read PrilatixApp.Config.User.
 */
using Prilatix;
using static Prilatix.Enums;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    public class RequestSolverManager
    {
        /// <summary>
        /// Returns the user-type settings for the current user's role, or null. For new requests it
        /// may also write request.id_solver, either from catalog data or from the settings' default
        /// solver.
        /// </summary>
        public static GlobalSettings.Request.CatArea.Enums.Item.Settings.UserType SetSolver_GroupOff(Request request, GlobalSettings.Request.CatArea.Enums.Item.Settings catSettings)
        {
            var isNew = false;
            if (request.mobile_sync == ObjectStatus.New)
            {
                isNew = true;
            }

            // Catalog data on a new request resets isNew, then re-derives it from the prioritize
            // mode. "catarea" sets it; "loggedPriorCatarea" sets it only when the current user is
            // not a solver. Any other mode leaves it false, so the settings default below is
            // skipped.
            if (request.CatalogData != null && request.mobile_sync == ObjectStatus.New)
            {
                isNew = false;
                // The catalog's id_solver entry is parsed as JSON into its prioritize mode and
                // value.
                RequestCatalog.BaseParams valueSolver = Newtonsoft.Json.JsonConvert.DeserializeObject<RequestCatalog.BaseParams>(request.CatalogData.GetValue("id_solver").ToString());
                if (valueSolver.prioritize == "catarea")
                {
                    isNew = true;
                }

                if (valueSolver.prioritize == "loggedPriorCatarea")
                {
                    if (!PrilatixApp.Config.User.Is_solver)
                    {
                        isNew = true;
                    }
                }

                // Without category settings, the catalog alone decides the solver and null is
                // returned. Example: "loggedPriorCatalog" with a solver user sets id_solver to
                // that user's id; with a non-solver user it sets the catalog value, or 0 if the
                // value does not convert.
                if (catSettings == null)
                {
                    if (valueSolver.prioritize == "loggedPriorCatalog"
                        || valueSolver.prioritize == "loggedPriorCatarea")
                    {
                        if (PrilatixApp.Config.User.Is_solver)
                        {
                            request.id_solver = PrilatixApp.Config.User.id;
                        }
                        else
                        {
                            try
                            {
                                request.id_solver = Convert.ToInt32(valueSolver.value);
                            }
                            catch
                            {
                                request.id_solver = 0;
                            }
                        }
                    }
                    // An empty mode or "catarea" always uses the catalog value, regardless of the
                    // user's role.
                    if (valueSolver.prioritize == "" || valueSolver.prioritize == "catarea")
                    {
                        try
                        {
                            request.id_solver = Convert.ToInt32(valueSolver.value);
                        }
                        catch
                        {
                            request.id_solver = 0;
                        }
                    }

                    return null;
                }
            }


            if (catSettings == null)
            {
                return null;
            }
            GlobalSettings.Request.CatArea.Enums.Item.Settings.UserType settings = null;
            try
            {
                // Same-for-all settings win, then operators and solvers share solvers_t, and
                // everyone else gets solvers_c. When sameforAllUser is null, settings stays null.
                if (catSettings.sameforAllUser != null)
                {
                    if (catSettings.sameforAllUser.selected)
                    {
                        settings = catSettings.sameforAllUserSettings.solvers_all;
                    }
                    else if (PrilatixApp.Config.User.Is_operator || PrilatixApp.Config.User.Is_solver)
                    {
                        settings = catSettings.solvers_t;
                    }
                    else
                    {
                        settings = catSettings.solvers_c;
                    }
                }

                // Only requests still flagged new take the default, and a null or zero solver_id
                // leaves id_solver unchanged.
                if (isNew && settings != null)
                {
                    if (settings.solver_id != null)
                    {
                        if (settings.solver_id != 0)
                            request.id_solver = settings.solver_id ?? 0;
                    }
                }

            }
            catch
            {

            }
            // Exceptions above are swallowed, so this may be settings chosen before a failure.
            return settings;
        }

        /// <summary>
        /// Filters the candidate solvers for non-group mode. Missing settings, or settings with
        /// total 0, return the input list unchanged and leave id_solver as it is.
        /// </summary>
        public static List<InovaObject> SolverGroupOff(Request request, GlobalSettings.Request.CatArea.Enums.Item.Settings catSettings, List<InovaObject> solvers, int solverLocked)
        {
            var users = SetSolver_GroupOff(request, catSettings);

            if (users == null || users.total == 0)
            {
                return solvers;
            }

            var list = new List<InovaObject>();


            // Technicians and groups are kept only if their ids are also present in solvers.
            if (users.technician != null)
                list.AddRange(solvers.Where(arg1 => users.technician.Select(arg => arg.id).ToList().Contains((int)arg1.id)));

            if (users.group != null)
                list.AddRange(solvers.Where(arg1 => users.group.Select(arg => arg.id).ToList().Contains((int)arg1.id)));

            if (users.group_technician != null)
            {
                // Group technicians are first narrowed to ids present in solvers, then expanded to
                // their members, and only members that are themselves in solvers are added.
                var groupContent = solvers.Where(x => users.group_technician.Select(u => u.id).Contains((int)x.id)).Select(x => (int)x.id).ToList();
                list.AddRange(solvers.Where(x => User.GetGroupUsers(groupContent).Select(u => u.id).Contains((int)x.id)));
            }

            // The locked solver is appended if it is in solvers but was not selected by the rules
            // above.
            if (solverLocked != 0)
            {
                if (!list.Select(x => (int)x.id).Contains(solverLocked))
                {
                    list.AddRange(solvers.Where(x => (int)x.id == solverLocked));
                }
            }

            // Example: id_solver 7 with no candidate of id 7 becomes 0, so the request never
            // points outside the returned list.
            if (!list.Select(x => (int)x.id).Contains(request.id_solver))
            {
                request.id_solver = 0;
            }

            return list;
        }

        /// <summary>
        /// Returns the group settings for the current user's role, or null, and presets solver and
        /// group on new requests. Unlike group-off mode, only operators are checked here, so
        /// solvers who are not operators use customerEasyclick.
        /// </summary>
        public static GlobalSettings.Request.CatArea.Enums.Item.Settings.SolverGroupSettings SetSolver_GroupOn(Request request, GlobalSettings.Request.CatArea.Enums.Item.Settings catSettings)
        {
            if (catSettings == null)
            {
                return null;
            }

            GlobalSettings.Request.CatArea.Enums.Item.Settings.SolverGroupSettings settingSolverGroup = null;
            try
            {
                if (catSettings.sameforAllUser != null && catSettings.sameforAllUser.selected)
                {
                    // The custom flag is copied from catSettings onto the same-for-all settings
                    // object, so that object is changed in place.
                    settingSolverGroup = catSettings.sameforAllUserSettings;
                    settingSolverGroup.custom = catSettings.custom;
                }
                else if (PrilatixApp.Config.User.Is_operator)
                {
                    settingSolverGroup = catSettings.operatorSolver;
                }
                else {
                    settingSolverGroup = catSettings.customerEasyclick;
                }

                // Defaults apply only to new requests, and zero or null ids leave the request's
                // current values.
                if (request.mobile_sync == ObjectStatus.New)
                {
                    if (settingSolverGroup != null)
                    {
                        if (settingSolverGroup.solver_id != null)
                        {
                            if (settingSolverGroup.solver_id != 0)
                                request.id_solver = settingSolverGroup.solver_id ?? 0;
                        }
                    }

                    if (settingSolverGroup != null)
                    {
                        if (settingSolverGroup.solver_group_id != null)
                        {
                            if (settingSolverGroup.solver_group_id.Value != 0)
                                request.solver_group_id = settingSolverGroup.solver_group_id ?? 0;
                        }
                    }
                }
            }
            catch
            {

            }

            return settingSolverGroup;
        }

        /// <summary>
        /// Returns the candidate solver groups and the members available for the request's group.
        /// Non-custom or missing settings return the input solvers unchanged, plus the members of
        /// the request's group; when the request has no group, the members list is null.
        /// </summary>
        public static (List<InovaObject>, List<InovaObject>) SolverGroupOn(Request request, GlobalSettings.Request.CatArea.Enums.Item.Settings catSettings, List<InovaObject> solvers, int solverLocked)
        {
            var settings = SetSolver_GroupOn(request, catSettings);

            if (settings == null || settings.custom == false)
            {
                List<InovaObject> dtGroup = null;

                if (request.solver_group_id > 0)
                {
                    dtGroup = User.GetGroupUsers(request.solver_group_id)
                        .Select(arg => new InovaObject() { id = arg.id, value = arg.name }).ToList();
                }

                return (solvers, dtGroup);
            }

            var listSolvers = new List<InovaObject>();
            var listSolverMemGroup = new List<InovaObject>();

            // groupLimit restricts the groups to the listed user ids read from the local User
            // table; without it, all given solvers are candidates.
            if (settings.groupLimit != null)
            {
                listSolvers = PrilatixRepository.Query<User>("SELECT id, name FROM User WHERE id in ("
                    + string.Join(",", settings.groupLimit) + ")")
                    .Select(arg2 => new InovaObject() { id = arg2.id, value = arg2.name })
                    .ToList();
            }
            else
            {
                listSolvers = solvers;
            }

            // A group outside the candidates is cleared before members are computed, so members
            // come from group 0 in that case.
            if (!listSolvers.Select(x => (int)x.id).Contains(request.solver_group_id))
            {
                request.solver_group_id = 0;
            }

            // Members configured per group take precedence; an empty or null result falls back to
            // the group's actual users.
            var users = settings.GetUsersBuGroup(request.solver_group_id);
            if (users == null || users.Count == 0)
            {
                listSolverMemGroup = User.GetGroupUsers(request.solver_group_id)
                    .Select(arg => new InovaObject() { id = arg.id, value = arg.name })
                    .ToList();
            }
            else
            {
                listSolverMemGroup = PrilatixRepository.Query<User>("SELECT id, name FROM User WHERE id in ("
                     + string.Join(",", users) + ")"
                    + "")
                     .Select(arg2 => new InovaObject() { id = arg2.id, value = arg2.name })
                    .ToList();
            }

            // The locked solver is added from the repository when missing from the members, and
            // skipped if no such user exists locally.
            if (solverLocked > 0)
            {
                if (listSolverMemGroup.FirstOrDefault(arg => (int)arg.id == solverLocked) == null)
                {
                    User user = PrilatixRepository.GetItem<User>(solverLocked);
                    if (user != null)
                    {
                        listSolverMemGroup.Add(new InovaObject() { id = user.id, value = user.name });
                    }
                }
            }

            // With no group selected, id_solver is kept as is; otherwise it is cleared when the
            // solver is not among the members.
            if (request.solver_group_id != 0)
            {
                if (!listSolverMemGroup.Select(x => (int)x.id).Contains(request.id_solver)
                )
                {
                    request.id_solver = 0;
                }
            }

            return (listSolvers, listSolverMemGroup);
        }
    }

}
