/*
 * Plain data classes describing an approval step, its parts, and the users and job titles attached
 * to them. They hold only properties with snake_case names and no logic. ApprovalStepPart repeats
 * most step fields and reuses the step's nested JobTitle and User types.
 */
using System;
using System.Collections.Generic;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using HtmlAgilityPack;
using ValroRo;

#nullable enable
namespace Prilatix
{
    public class ApprovalStep
    {
        public class JobTitle
        {
            public bool active { get; set; }

            public string name { get; set; }
        }

        public class Mandatory
        {
            public int id { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// Adds an active flag and a list of Mandatory entries to the id and name inherited from
        /// Mandatory.
        /// </summary>
        public class User : Mandatory
        {
            public bool active { get; set; }
            public List<Mandatory> mandatories { get; set; }
        }


        public bool acl { get; set; }
        public int approval_id { get; set; }
        public int approval_rule_step_id { get; set; }
        public string approval_rule_step_name { get; set; }
        public string approval_value { get; set; }
        public int category_id { get; set; }
        public int ci_baseproperty_id { get; set; }
        /// <summary>
        /// The DateTime properties are not nullable, so an unset value is default(DateTime) with
        /// year 1, never null.
        /// </summary>
        public DateTime created_at { get; set; }
        public int created_by { get; set; }
        public bool critical { get; set; }
        public int id { get; set; }
        public List<JobTitle> job_title { get; set; }
        public string name { get; set; }
        public DateTime notified_at { get; set; }
        public int order { get; set; }
        /// <summary>
        /// The part_* properties sit on the step itself; ApprovalStepPart has no counters or
        /// required minimum of its own.
        /// </summary>
        public int part_approved_count { get; set; }
        public int part_declined_count { get; set; }
        public bool part_enabled { get; set; }
        public int part_required_min { get; set; }
        public int part_type { get; set; }
        public List<ApprovalStepPart> parts { get; set; }
        public DateTime processed_date { get; set; }
        public string processed_note { get; set; }
        public int processed_state { get; set; }
        public int processed_user_id { get; set; }
        public string processed_user_name { get; set; }
        public bool ready { get; set; }
        public bool required { get; set; }
        public DateTime stay_in_state_notify_date { get; set; }
        public string type_of_approval_value { get; set; }
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }
        public List<User> user { get; set; }
    }

    /// <summary>
    /// Same shape as a step, minus the approval, rule-step, value and part_* properties. Its
    /// job_title and user lists use ApprovalStep's nested types.
    /// </summary>
    public class ApprovalStepPart
    {
        public bool acl { get; set; }
        public int approval_step_id { get; set; }
        public int category_id { get; set; }
        public int ci_baseproperty_id { get; set; }
        public DateTime created_at { get; set; }
        public int created_by { get; set; }
        public int id { get; set; }
        public List<ApprovalStep.JobTitle> job_title { get; set; }
        public string name { get; set; }
        public DateTime notified_at { get; set; }
        public int order { get; set; }
        public DateTime processed_date { get; set; }
        public string processed_note { get; set; }
        public int processed_state { get; set; }
        public int processed_user_id { get; set; }
        public string processed_user_name { get; set; }
        public bool ready { get; set; }
        public bool required { get; set; }
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }
        public List<ApprovalStep.User> user { get; set; }
    }
}
