// Stand-in for the host web client's API (namespace NpoComputer.WebAccess.API): users, references and jobs
// are the elements of data.xml, a record's requisites its attributes, filtered by the host's conditions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace NpoComputer.WebAccess.API
{
    public enum SortDirection { Ascending, Descending }

    public class User
    {
        public enum UserStatus { Active, Closed }

        public int ID { get; set; }
        public string Code { get; set; }
        public string Login { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public UserStatus Status { get; set; }
    }

    public class UserList
    {
        private readonly Dictionary<int, User> users;

        public UserList(IEnumerable<XElement> records) => users = records.Select(r => new User
        {
            ID = (int)r.Attribute("ИД"), Code = (string)r.Attribute("Code"), Login = (string)r.Attribute("Login"),
            Name = (string)r.Attribute("Name"), FullName = (string)r.Attribute("FullName"),
            Status = (User.UserStatus)Enum.Parse(typeof(User.UserStatus), (string)r.Attribute("Status"))
        }).ToDictionary(u => u.ID);

        /// <summary>One object per user.</summary>
        public User GetUserByID(int id) =>
            users.TryGetValue(id, out User user) ? user : throw new KeyNotFoundException($"User {id} not found");
    }

    public class ReferenceList
    {
        private readonly IEnumerable<XElement> references;

        public ReferenceList(IEnumerable<XElement> references) => this.references = references;

        public Reference GetReferenceByName(string name) =>
            new Reference(references.FirstOrDefault(r => (string)r.Attribute("Name") == name)?.Elements("Record")
                ?? throw new KeyNotFoundException($"Reference {name} not found"));
    }

    public class Reference
    {
        private readonly IEnumerable<XElement> records;

        public Reference(IEnumerable<XElement> records) => this.records = records;

        /// <summary>The records that meet the condition, in the file's order, with all their requisites.</summary>
        public IEnumerable<ReferenceRecord> GetFilteredRecords(string condition, string[] requisites, string orderBy,
            SortDirection direction, int start, int count, ref int? totalCount, string search, object parameters)
        {
            var found = records.Where(r => Condition.Matches(condition, r)).ToList();
            totalCount = found.Count;
            return found.Skip(start).Take(count).Select(r => new ReferenceRecord { ID = (int)r.Attribute("ИД"), Data = r });
        }
    }

    public class ReferenceRecord
    {
        public int ID { get; set; }
        public string Name { get; set; }
        internal XElement Data { get; set; }

        /// <summary>A requisite whose value is the ID of the record it points at.</summary>
        public Requisite get_Requisites(string name) =>
            new Requisite { ReferenceRecord = new ReferenceRecord { ID = (int)Data.Attribute(name) } };
    }

    public class Requisite
    {
        public ReferenceRecord ReferenceRecord { get; set; }
    }

    public class EDMSObject
    {
        public int ID { get; set; }
        public User Author { get; set; }
    }

    public class CustomWork : EDMSObject
    {
        public enum WorkImportance { Low, Normal, High }

        public DateTime Deadline { get; set; }
        public WorkImportance Importance { get; set; }
    }

    public class Job : CustomWork
    {
        public enum JobKind { Job, Control, Notice }

        public JobKind Kind { get; set; }
        public string Subject { get; set; }
        public bool IsRead { get; set; }
        public DateTime Created { get; set; }
        public ReferenceRecord StandardRoute { get; set; }
        public User Performer { get; set; }
    }

    public class JobList
    {
        private readonly IEnumerable<XElement> records;
        private readonly UserList users;

        public JobList(IEnumerable<XElement> records, UserList users)
        {
            this.records = records;
            this.users = users;
        }

        /// <summary>The jobs that meet the filter; SBRSE_JobKind is J, C or N, SBRSE_JobIsRead Y or N.</summary>
        public IEnumerable<Job> GetJobs(string filter, string[] requisites) =>
            records.Where(r => Condition.Matches(filter, r)).Select(r => new Job
            {
                ID = (int)r.Attribute("ИД"),
                Kind = (Job.JobKind)"JCN".IndexOf((string)r.Attribute("SBRSE_JobKind")),
                Subject = (string)r.Attribute("SBRSE_JobSubject"),
                IsRead = (string)r.Attribute("SBRSE_JobIsRead") == "Y",
                Author = users.GetUserByID((int)r.Attribute("Author")),
                Performer = users.GetUserByID((int)r.Attribute("SBRSE_JobPerformer")),
                Importance = (CustomWork.WorkImportance)Enum.Parse(typeof(CustomWork.WorkImportance), (string)r.Attribute("Importance")),
                StandardRoute = r.Attribute("StandardRoute") == null ? null : new ReferenceRecord { Name = (string)r.Attribute("StandardRoute") },
                Created = (DateTime)r.Attribute("StartDate"),
                Deadline = (DateTime?)r.Attribute("FinalDate") ?? DateTime.MinValue
            });
    }

    /// <summary>
    /// [Name] = "text", = null, &lt;= or &gt;= #date time# (in the current culture), in {1,2}; joined by &amp;, | and ( ).
    /// Each comparison becomes 1 or 0, then the rest is reduced, &amp; before |, down to one digit.
    /// </summary>
    internal static class Condition
    {
        private static readonly Regex Comparison = new Regex(@"\[([^\]]+)\]\s*(=|<=|>=|in)\s*(""[^""]*""|#[^#]+#|\{[^}]*\}|null)");

        public static bool Matches(string text, XElement record)
        {
            string rest = Regex.Replace(Comparison.Replace(text, m => Compare((string)record.Attribute(m.Groups[1].Value),
                m.Groups[2].Value, m.Groups[3].Value) ? "1" : "0"), @"\s", "");
            for (string last = null; rest != last;)
            {
                last = rest;
                rest = Regex.Replace(rest, @"\(([01])\)", "$1");
                rest = Regex.Replace(rest, "[01]&[01]", m => m.Value == "1&1" ? "1" : "0");
                rest = Regex.Replace(rest, @"(?<!&)[01]\|[01](?!&)", m => m.Value == "0|0" ? "0" : "1");
            }
            return rest == "1" || (rest == "0" ? false : throw new FormatException($"Condition not understood: {text}"));
        }

        private static bool Compare(string value, string operation, string operand)
        {
            if (operation == "=")
                return operand == "null" ? string.IsNullOrEmpty(value) : value == operand.Trim('"');
            if (operation == "in")
                return operand.Trim('{', '}').Split(',').Any(item => item.Trim() == value);
            if (string.IsNullOrEmpty(value))
                return false;
            int order = DateTime.Parse(value, CultureInfo.InvariantCulture).CompareTo(DateTime.Parse(operand.Trim('#')));
            return operation == "<=" ? order <= 0 : order >= 0;
        }
    }
}
