/*
 * Checks GadgetService's replies against the static context that the stub WAAPIEntry loads from
 * data.xml. The last fact swaps that shared context for one without users and then restores it,
 * and the other facts never see the swap because xUnit runs the facts of one class one after
 * another.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using NpoComputer.WebAccess;
using Renmeno.WebAccess.Gadget;
using Xunit;

namespace Renmeno.WebAccess.Gadget.Tests
{
    /// <summary>GadgetService on the data of stubs/data.xml, where user 1 is signed in.</summary>
    public class GadgetServiceTests
    {
        private readonly GadgetService service = new GadgetService();

        [Fact]
        public void GetJobsListsOwnTasksAndControlsInWorkAndUnreadNotices()
        {
            var response = service.GetJobs(false);

            Assert.True(response.Success, response.Message);
            Assert.Equal(new[] { 101, 102, 104 }, response.Data.Select(job => job.ID));
            var task = response.Data[0];
            Assert.Equal(("Петров Петр", "Иванов Иван", "Согласование"), (task.AuthorName, task.PerformerName, task.StandardRouteName));
            Assert.True(task.Expired);
            Assert.Equal(new DateTime(2026, 2, 1, 23, 59, 59), task.Deadline);
            Assert.False(response.Data[1].Expired);
            // DateTime.MinValue is what the stub's JobList gives a job that has no FinalDate.
            Assert.Equal(DateTime.MinValue, response.Data[1].Deadline);
            Assert.False(response.Data[2].Expired);
        }

        [Fact]
        public void GetJobsWithSubstitutionFollowsSubstitutesInTheirDatesAndOfTheirType()
        {
            var response = service.GetJobs(true);

            Assert.True(response.Success, response.Message);
            Assert.Equal(new[] { 101, 102, 104, 201, 301 }, response.Data.Select(job => job.ID));
            Assert.Equal(new DateTime(2099, 6, 30, 18, 0, 0), response.Data[3].Deadline);
        }

        [Fact]
        public void GetCurrentUserAnswersTheSignedInUser()
        {
            var user = service.GetCurrentUser().Data;

            Assert.Equal((1, "IVANOV", "ivanov", "Иванов И.И."), (user.ID, user.Code, user.Login, user.Name));
        }

        [Fact]
        public void EachJobAnswersFailWhenTheHostFails()
        {
            // With no User elements, UserList is empty and GetUserByID(7) throws
            // KeyNotFoundException with "User 7 not found"; the facts expect each call to catch it
            // and put that text in a failed reply.
            WAAPIEntry.Context = new WAAPIContext(XElement.Parse("<Host CurrentUser='7' />"));
            try
            {
                Assert.Equal("User 7 not found", service.GetCurrentUser().Message);
                Assert.Equal("User 7 not found", service.GetJobs(false).Message);
                Assert.False(service.GetJobs(true).Success);
            }
            finally
            {
                // Null makes the next read of WAAPIEntry.Context load data.xml again, so later
                // facts get the file's data.
                WAAPIEntry.Context = null;
            }
        }
    }
}
