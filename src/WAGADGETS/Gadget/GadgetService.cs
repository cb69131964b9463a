/*
 * Serves script clients two calls: a list of open jobs and the current user's profile. GetJobs
 * starts from the current user. When substitution is requested, it grows that set through active
 * substitution records, pass by pass. It then turns the set into a performer filter, fetches the
 * matching jobs and maps each one to a JobInfo with a computed Expired flag. Both methods read
 * from WAAPIEntry.Context. On any exception they log it and return WebServiceResponse.Fail with
 * the message instead of a partial result.
 */
using NpoComputer.WebAccess.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Services;
using System.Web.Services;
using NpoComputer.WebAccess;

namespace Renmeno.WebAccess.Gadget
{
    /// <summary>
    /// Сводка по заданиям, поручениям, ознакомлениям и получение данных о текущем пользователе
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [ScriptService]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class GadgetService : NpoComputer.WebAccess.WebAccessService
    {
        /// <summary>
        /// Returns every matching job, or none. An exception anywhere, including inside the mapping
        /// loop, discards the whole list and returns Fail.
        /// </summary>
        [WebMethod]
        public WebServiceResponse<List<JobInfo>> GetJobs(bool Substitution)
        {
            List<JobInfo> result = new List<JobInfo>();
            // The current user is always added first, so the performer filter built below is never
            // empty.
            List<User> users = new List<User>(); //если нам надо отобразить задания за этих пользователей - поместим их в этот список

            try
            {
                var currentUser = NpoComputer.WebAccess.WAAPIEntry.Context.CurrentUser;
                users.Add(currentUser);

                //если включен режим "с учетом замещения" - ищем пользователей, для которых текущий пользователь является заместителем, с учетом интервала дат
                if (Substitution)
                {
                    string filterUsers = "";
                    int? totalCount = 0;
                    // foundUsers holds the users whose replaced users are looked up in the next
                    // pass. The first pass searches for users the current user substitutes for.
                    List<User> foundUsers = new List<User>();
                    foundUsers.Add(currentUser);
                    Reference subReference = WAAPIEntry.Context.References.GetReferenceByName(Constants.REFERENCE_REPLACING_USERS);
                    bool isExist = true;

                    // Осуществляем поиск для случаев бесконечной зацикленности
                    while (isExist)
                    {
                        // This is the size of users before the pass. Comparing it after Distinct
                        // shows whether the pass found anyone new.
                        int count = users.Count;
                        filterUsers = "";
                        // This joins the IDs with commas. For example, users 5 and 9 give "5,9",
                        // which becomes "{5,9}" for the in operator.
                        filterUsers = foundUsers.Aggregate(filterUsers, (current, item) => (current == "") ? string.Format("{0}", item.ID) : (current + string.Format(",{0}", item.ID)));
                        filterUsers = "{" + filterUsers + "}";

                        // The condition matches records of type "П" that are active today. A
                        // record is active when its start is on or before today or empty, and its
                        // finish is on or after today or empty. The date text comes from
                        // ToShortDateString, so it follows the current culture.
                        string conditionUsers = string.Format("[ISBSubstituteType] = \"П\" & ([ISBSubstituteStart] <= #{0} 00:00:00# | [ISBSubstituteStart] = null) & " +
                        "([ISBSubstituteFinish] >= #{0} 00:00:00# | [ISBSubstituteFinish] = null) & [ISBSubstitutingUser] in {1}",DateTime.Today.ToShortDateString(),filterUsers);
 

                        // This reads all matching records from offset 0 with no practical limit.
                        // totalCount is passed by ref as the call requires.
                        List<ReferenceRecord> usersSubRecords = subReference.GetFilteredRecords(conditionUsers,
                                                                        new string[] {"ISBReplaceableUser", "ISBSubstitutingUser", "ISBSubstituteStart", "ISBSubstituteFinish",
                                                                "ISBSubstituteType"}, "", SortDirection.Ascending, 0, int.MaxValue, ref totalCount, "", null).ToList();

                        if (usersSubRecords.Count > 0)
                        {
                            // foundUsers is replaced with only the users found in this pass, so
                            // the next pass looks one level further along the substitution chain.
                            foundUsers.Clear();
                            foreach (var item in usersSubRecords.Select(x => x.get_Requisites(Constants.REPLACEABLE_USER_REQUISITE_NAME).ReferenceRecord.ID)
                                                             .Select(replaceableUserId => WAAPIEntry.Context.Users.GetUserByID(replaceableUserId)))
                            {
                                foundUsers.Add(item);
                                users.Add(item);
                            }

                            // Duplicates are removed using User's default equality comparer before
                            // the size check. Because of this, a pass that only finds known users
                            // ends the loop.
                            foundUsers = foundUsers.Distinct().ToList();
                            users = users.Distinct().ToList();
                            if (users.Count == count)
                            {
                                isExist = false; //завершаем цикл
                            }
                        }
                        else
                        {
                            isExist = false; //завершаем цикл
                        }
                    }
                    foundUsers.Clear();
                }

                //формируем фильтр с пользователями, для которых надо отобразить задачи - только те, что в нашем списке
                string filter = users.Aggregate("", (current, item) => (current == "")
                    ? string.Format("{0}", item.ID)
                    : (current + string.Format(",{0}", item.ID)));

                filter = "{" + filter + "}";

                // This keeps jobs of kind "J" or "C" in state "W", and jobs of kind "N" whose read
                // flag is "N".
                filter = string.Format("[SBRSE_JobPerformer] in {0} & {1}", filter,
                    "((([SBRSE_JobKind] = \"J\" | [SBRSE_JobKind] = \"C\") & [SBRSE_JobState] = \"W\") | ([SBRSE_JobKind] = \"N\" & [SBRSE_JobIsRead] = \"N\"))");
                List<Job> jobs = WAAPIEntry.Context.Jobs.GetJobs(filter,
                    new string[] {"ИД", "SBRSE_JobKind", "SBRSE_JobSubject", "SBRSE_JobIsRead", "SBRSE_JobState", "SBRSE_JobPerformer", "Author", "Importance", "StandardRoute", "StartDate", "FinalDate"}).ToList();

                // A deadline stored at exactly midnight is treated as a date-only deadline and
                // moved to 23:59:59 of that day. A job due that day therefore counts as Expired
                // only after the day has passed.
                TimeSpan endDayTimeSpan = new TimeSpan(23, 59, 59);
                TimeSpan startDayTimeSpan = new TimeSpan(0, 0, 0);

                //заполняем тему, признак прочитанности и тип записи в справочнике Работа для каждого задания
                foreach (var item in jobs)
                {
                    JobInfo jobInfo = new JobInfo();
                    jobInfo.ID = item.ID;
                    jobInfo.JobKind = item.Kind;
                    jobInfo.Subject = item.Subject;
                    jobInfo.IsRead = item.IsRead;
                    jobInfo.Created = item.Created;
                    jobInfo.Deadline = item.Deadline;
                    jobInfo.AuthorID = item.Author.ID;
                    jobInfo.AuthorName = item.Author.FullName;
                    // When a job has no standard route, StandardRouteName stays null.
                    if (item.StandardRoute != null)
                    {
                        jobInfo.StandardRouteName = item.StandardRoute.Name;
                    }
                    jobInfo.Importance = item.Importance;
                    jobInfo.PerformerID = item.Performer.ID;
                    jobInfo.PerformerName = item.Performer.FullName;

                    // DateTime.MinValue means the job has no deadline, and such jobs are never
                    // marked Expired.
                    if (jobInfo.Deadline != DateTime.MinValue)
                    {
                        if (jobInfo.Deadline.TimeOfDay.CompareTo(startDayTimeSpan) == 0)
                        {
                            jobInfo.Deadline = jobInfo.Deadline.Add(endDayTimeSpan);
                        }
                        // Expired is true when the deadline, after any end-of-day adjustment, is
                        // earlier than the local current time.
                        jobInfo.Expired = jobInfo.Deadline.CompareTo(DateTime.Now) < 0;
                    }
                    else
                    {
                        jobInfo.Expired = false;
                    }

                    result.Add(jobInfo);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                return WebServiceResponse<List<JobInfo>>.Fail(ex.Message);
            }

            return WebServiceResponse<List<JobInfo>>.OK(result);
        }

        /// <summary>
        /// Copies the current user's identity fields into a UserInfo. Any exception is logged and
        /// returned as Fail.
        /// </summary>
        [WebMethod]
        public WebServiceResponse<UserInfo> GetCurrentUser()
        {
            UserInfo result = new UserInfo();

            try
            {
                result.ID = NpoComputer.WebAccess.WAAPIEntry.Context.CurrentUser.ID;
                result.Code = NpoComputer.WebAccess.WAAPIEntry.Context.CurrentUser.Code;
                result.Login = NpoComputer.WebAccess.WAAPIEntry.Context.CurrentUser.Login;
                result.Name = NpoComputer.WebAccess.WAAPIEntry.Context.CurrentUser.Name;
                result.FullName = NpoComputer.WebAccess.WAAPIEntry.Context.CurrentUser.FullName;
                result.Status = NpoComputer.WebAccess.WAAPIEntry.Context.CurrentUser.Status;
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                return WebServiceResponse<UserInfo>.Fail(ex.Message);
            }

            return WebServiceResponse<UserInfo>.OK(result);
        }
    }

    /// <summary>
    /// JobInfo is a flat record sent to the client for each job. Deadline may already carry the
    /// end-of-day adjustment, and Expired is computed by GetJobs.
    /// </summary>
    public class JobInfo
    {
        public int ID { get; set; }
        public NpoComputer.WebAccess.API.Job.JobKind JobKind { get; set; }
        public string Subject { get; set; }
        public bool IsRead { get; set; }
        public DateTime Created { get; set; }
        public DateTime Deadline { get; set; }
        public int AuthorID { get; set; }
        public string AuthorName { get; set; }
        public string StandardRouteName { get; set; }
        public NpoComputer.WebAccess.API.CustomWork.WorkImportance Importance { get; set; }
        public bool Expired { get; set; }
        public int PerformerID { get; set; }
        public string PerformerName { get; set; }
    }

    /// <summary>
    /// UserInfo is a flat copy of the current user's identity fields returned by GetCurrentUser.
    /// </summary>
    public class UserInfo
    {
        public int ID { get; set; }
        public string Code { get; set; }
        public string FullName { get; set; }
        public string Login { get; set; }
        public string Name { get; set; }
        public NpoComputer.WebAccess.API.User.UserStatus Status { get; set; }
    }
}
