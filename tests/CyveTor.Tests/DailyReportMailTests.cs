/*
 * Drives the personal daily report from start to finish. Users are created through header sign-in
 * and given emails, timelines, leave and work-time settings. The server is then restarted so that
 * its mail job sends the previous day's report to a local aiosmtpd process, and the messages that
 * process prints are parsed back with MimeKit. Text() reduces the HTML to plain text so that
 * assertions read as word sequences. The second test calls the report and workplace readers
 * directly to check how the day start hour moves activity between dates, how leave and weekends
 * change required hours, and the weekly and monthly balances.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report.ReportData;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Models;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Tests;

public class DailyReportMailTests
{
    private const string ServerUrl = "https://cyvetor.example.test";
    /// <summary>
    /// Yesterday by the local clock, the day the mail reports on; activities are built in UTC on
    /// this date.
    /// </summary>
    private static readonly DateOnly Day = DateOnly.FromDateTime(DateTime.Now).AddDays(-1);

    [Fact]
    public async Task AtTheSetHourEachActiveUserWithAnEmailGetsOneReportOfThePreviousDay()
    {
        // Started first so that its port can go into the email settings.
        using var smtp = new AiosmtpdServer();
        using var server = new TestServer();
        var alice = await SignInAsync(server, "alice", "alice@example.test");
        // Only alice posts a trial licence. bob gets no email and must receive no mail.
        Assert.True((await server.Client(@"DOMAIN\alice").PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).IsSuccessStatusCode);
        var bob = await SignInAsync(server, "bob", null);
        var carol = await SignInAsync(server, "carol", "carol@example.test");

        var db = server.Get<DocumentDatabase>();
        await db.SaveAsync(new ProductivityAssignment("a1", null, "code.exe", "Development", "#2F80ED", true));
        await db.SaveAsync(new LeaveType("holiday", "Holiday"));
        // This leave starts four days after Day and is listed as upcoming in alice's mail.
        await db.SaveAsync(new Leave("l1", alice, "holiday", Day.AddDays(4), Day.AddDays(6), null));
        // On Day alice is at work from 08:00 to 18:00 (10h) and active for 9h, 5h of it remote,
        // which gives 56%. The day before gives 7h, from 09:00 to 16:00, with no remote work.
        // Against the 8h work time these come to +1h and -1h of overtime.
        await AddTimelineAsync(server, alice, "alice-pc", "ComputerUsage",
            Activity("code.exe", Day, "08:00", Day, "12:00", workplace: "office"),
            Activity("code.exe", Day, "13:00", Day, "18:00", workplace: "remote"),
            Activity("code.exe", Day.AddDays(-1), "09:00", Day.AddDays(-1), "16:00", workplace: "office"));
        // Ten 15-minute tags from 13:00 to 16:15; for example, i = 4 gives 14:20 to 14:35. Only
        // Project 0 is a draft, which gives "Review 1 suggested tag", and the mail lists a few
        // projects and then "and 2 more".
        var projects = Enumerable.Range(0, 10).Select(i => Activity($"Project {i}", Day, $"{13 + i / 3}:{i % 3 * 20:00}", Day, $"{13 + i / 3}:{i % 3 * 20 + 15:00}",
            status: i == 0 ? TagActivityStatus.Draft : TagActivityStatus.Approved));
        // Backend runs from 23:00 to 01:00 across midnight and is reported as 1h, the part that
        // falls inside Day. The 50-second Internal entry is left out of the mail. Untagged time of
        // 4h is the 9h of computer use less the 2.5h of Design and the 2.5h of projects that fall
        // inside it.
        await AddTimelineAsync(server, alice, "alice-tags", Timeline.TagSchemaName, [
            Activity("Acme|Website|Design", Day, "08:00", Day, "10:00", "Homepage layout"),
            Activity("Acme|Website|Design", Day, "10:00", Day, "10:30", "Menu"),
            Activity("Acme|Backend", Day, "23:00", Day.AddDays(1), "01:00"),
            Activity("Internal", Day, "12:30:00", Day, "12:30:50"),
            ..projects]);
        await AddTimelineAsync(server, bob, "bob-pc", "ComputerUsage", Activity("code.exe", Day, "09:00", Day, "11:00"));
        await AddTimelineAsync(server, carol, "carol-pc", "ComputerUsage", Activity("code.exe", Day, "09:00", Day, "11:00"));

        using (var settings = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            settings.Update("email", new { hostName = "127.0.0.1", port = smtp.Port, fromAddress = "cyvetor@example.test" });
            // Hour 0 has passed at any time of day, so the report is due as soon as the server
            // starts.
            settings.Update("summaryReportMail.dailyHour", 0);
            // Given with a trailing slash, yet every link in the mail must still start with
            // ServerUrl + "/private/".
            settings.Update("general.serverUrl", ServerUrl + "/");
            // Workplaces are switched on for the remote share to appear; the custom 8h work time
            // applies to alice on all seven days.
            settings.Update("workplaces.enabled", true);
            settings.SetWorkTimeCustomWorkTime([new CustomWorkTime(new WorkTimeUser(alice), 8, Enum.GetValues<DayOfWeek>())]);
            await settings.CommitAsync();
        }

        // The first restart must produce the two mails. The second restart, followed by a
        // three-second wait, must send none, so a report goes out once per user and day even
        // across restarts.
        server.Stop();
        server.Start();
        var mails = await smtp.WaitForMailsAsync(2);
        server.Stop();
        server.Start();
        await Task.Delay(TimeSpan.FromSeconds(3));
        // WaitForMailsAsync returns every message printed so far, so a Length of exactly 2 shows
        // that no further mail arrived.
        Assert.Equal(2, (await smtp.WaitForMailsAsync(2)).Length);

        // bob is missing because he has no email.
        Assert.Equal(["alice@example.test", "carol@example.test"], mails.Select(m => m.To.Mailboxes.Single().Address).Order());
        Assert.All(mails, m => Assert.Equal($"Daily report - {Day:yyyy-MM-dd}", m.Subject));
        var aliceMail = mails.Single(m => m.To.ToString().Contains("alice"));
        var html = aliceMail.HtmlBody;
        var text = Text(html);
        Assert.Contains("<html", html);
        Assert.Contains("What you worked on", text);
        Assert.Contains("Acme Website Design 2.5h Homepage layout 2h Menu 0.5h", text);
        Assert.Contains("Acme Backend 1h", text);
        Assert.DoesNotContain("Internal", text);
        Assert.Contains("Project 7 0.25h and 2 more", text);
        Assert.Contains("Review 1 suggested tag", text);
        Assert.Contains("Overtime +1h -1h Time at work 10h 7h Active time 9h 7h Started 08:00 09:00 Ended 18:00 16:00 " +
                        "Most productive 08:00 - 09:00 09:00 - 10:00 Remote work 56% 0%", text);
        Assert.Contains("Overtime balance", text);
        Assert.Contains("Development 100% Development 100%", text);
        Assert.Contains($"Leave Holiday {Day.AddDays(4):yyyy-MM-dd} - {Day.AddDays(6):yyyy-MM-dd}", text);
        Assert.Contains("Untagged time 4h", text);
        Assert.All(Regex.Matches(html, "href=\"([^\"]*)\"").Select(m => m.Groups[1].Value), url => Assert.StartsWith(ServerUrl + "/private/", url));
        // Ampersands appear as &amp; because the HTML encodes them inside attributes.
        Assert.Contains($"{ServerUrl}/private/tags/day?date={Day:yyyy-MM-dd}&amp;timelineKey=alice-tags", html);
        Assert.Contains($"{ServerUrl}/private/tags/untaggedTime?groupBy=2&amp;from={Day:yyyy-MM-dd}&amp;to={Day:yyyy-MM-dd}&amp;userIds={alice}", html);
        // Icons travel as inline parts with a content id, and each cid: reference in the HTML must
        // name one of them.
        var icons = aliceMail.BodyParts.Where(p => p.ContentId != null).Select(p => p.ContentId).ToArray();
        Assert.Equal(["chevron-left", "chevron-right", "logo", "move-right", "notes", "tag-colored"], icons.Order());
        Assert.All(Regex.Matches(html, "cid:([a-z-]+)").Select(m => m.Groups[1].Value), cid => Assert.Contains(cid, icons));

        // carol has no tag timeline, so the worked-on section is absent, and both totals equal her
        // 2h on Day.
        var carolText = Text(mails.Single(m => m.To.ToString().Contains("carol")).HtmlBody);
        Assert.DoesNotContain("What you worked on", carolText);
        Assert.Contains("Total work hours Weekly 2h Monthly 2h", carolText);
        Assert.Contains("Untagged time 2h", carolText);
    }

    [Fact]
    public async Task DaysStartAtTheShiftLeaveNeedsNoHoursAndTheWeekendIsNoWorkDay()
    {
        using var server = new TestServer();
        var alice = await SignInAsync(server, "alice", null);
        using (var settings = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            // Days run from 04:00 to 04:00, so activity before 04:00 belongs to the previous date.
            settings.Update("general.dayStartHour", 4);
            // Applies 8h to every user with no days given; the assertions below show Saturday and
            // Sunday counting as no work day.
            settings.SetWorkTimeCustomWorkTime([new CustomWorkTime(null, 8, null)]);
            await settings.CommitAsync();
        }

        // Monday is 2 March 2026, and the Friday before it is 27 February.
        DateOnly monday = new(2026, 3, 2), friday = new(2026, 2, 27);
        var db = server.Get<DocumentDatabase>();
        // l1 makes Monday itself leave, so Monday needs no hours; l2 lies ahead and is the
        // upcoming leave.
        await db.SaveAsync(new Leave("l1", alice, "holiday", monday, monday, null));
        await db.SaveAsync(new Leave("l2", alice, "holiday", monday.AddDays(8), monday.AddDays(9), "Trip"));
        // With the 04:00 start, Friday runs to Saturday 04:00 and holds 22:00 to 02:00: 4h in all,
        // 3h of it remote, which gives 75%. The Monday 02:00 to 03:00 entry falls on Sunday, 1
        // March, and Monday keeps 05:00 to 07:00.
        await AddTimelineAsync(server, alice, "alice-pc", "ComputerUsage",
            Activity("code.exe", friday, "22:00", friday, "23:00", workplace: "office"),
            Activity("code.exe", friday, "23:00", friday.AddDays(1), "02:00", workplace: "remote"),
            Activity("code.exe", monday, "02:00", monday, "03:00"),
            Activity("code.exe", monday, "05:00", monday, "07:00"));

        var report = await server.Get<PersonalDailyMailReportReader>().GetAsync(alice, monday.AddDays(1), monday, CancellationToken.None);

        var (current, previous) = (report!.GetComparisonData().CurrentDay, report.GetComparisonData().PreviousWorkDay);
        // Monday's 2h are all overtime because of the leave. Started and Ended are measured from
        // the 04:00 day start, so 05:00 gives 1h and 07:00 gives 3h.
        Assert.Equal((TimeSpanSeconds.FromMinutes(120), TimeSpan.FromHours(1), TimeSpan.FromHours(3)), (current.Overtime!.Value, current.Started!.Value, current.Ended!.Value));
        // The previous work day skips the weekend back to Friday: 4h against 8h gives -240
        // minutes, 22:00 gives 18h, and 02:00 the next morning gives 22h.
        Assert.Equal((TimeSpanSeconds.FromMinutes(-240), TimeSpan.FromHours(18), TimeSpan.FromHours(22), (int?)75), (previous.Overtime!.Value, previous.Started!.Value, previous.Ended!.Value, previous.RemotePercentage));
        var totals = report.GetWeekMonthOvertimeAndTotalHours();
        // The week holds only Monday's +2h. The month adds the 1h from Sunday, 1 March, a weekend
        // day with no required hours, for 180 minutes of both balance and total.
        Assert.Equal((TimeSpanSeconds.FromMinutes(120), TimeSpanSeconds.FromMinutes(180), TimeSpanSeconds.FromMinutes(180)), (totals.WeeklyOvertimeBalance, totals.MonthlyOvertimeBalance, totals.MonthlyTotalHours));
        // Only l2 lies ahead of Monday; l1 covers Monday itself.
        Assert.Equal(new PersonalReportUpcomingLeave("holiday", monday.AddDays(8), monday.AddDays(9), "Trip"), report.GetUpcomingUserLeave());

        // A 1h shift is passed here instead, so Friday runs to Saturday 01:00 and holds 23:00 to
        // 01:00 remote: 2h.
        var workplaceDay = Assert.Single(await server.Get<DayWorkplaceSummaryReader>().GetAsync(["alice-pc"], friday, friday, new DayStartShift(TimeSpan.FromHours(1)), CancellationToken.None));
        Assert.Equal((friday, TimeSpan.FromHours(2)), (workplaceDay.Date, workplaceDay.Times["remote"]));
    }

    /// <summary>
    /// Drops style and title elements together with their text, replaces every tag with a space,
    /// decodes entities and collapses whitespace, so text from separate cells reads "Overtime +1h
    /// -1h".
    /// </summary>
    private static string Text(string html) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<(style|title)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline), "<[^>]+>", " ")), "\\s+", " ");

    /// <summary>
    /// The header sign-in creates the user on the first request; the email is then saved on the
    /// stored record, and null leaves the user with none.
    /// </summary>
    private static async Task<int> SignInAsync(TestServer server, string name, string? email)
    {
        await server.Client($@"DOMAIN\{name}").GetAsync("ui-api/license");
        var users = server.Get<IUserDatabase>();
        var user = (await users.GetAllUsersAsync()).Single(u => u.Username == $@"DOMAIN\{name}");
        await users.SaveAsync(user with { Email = email });
        return user.UserId;
    }

    private static async Task AddTimelineAsync(TestServer server, int userId, string key, string schemaName, params ActivityReportActivity[] activities)
    {
        // The key serves as both the timeline key and the publish key.
        await server.Get<DocumentDatabase>().SaveAsync(new Timeline { TimelineKey = key, PublishKey = key, OwnerId = userId, SchemaName = schemaName });
        await server.Get<ITimelineService>().AddActivitiesAsync(key, activities);
    }

    /// <summary>
    /// Times are parsed as UTC on the given dates; a workplace, when given, goes into Other under
    /// "workplace".
    /// </summary>
    private static ActivityReportActivity Activity(string name, DateOnly startDay, string start, DateOnly endDay, string end, string? notes = null,
        string? workplace = null, TagActivityStatus status = TagActivityStatus.Approved) => new()
    {
        Name = name,
        StartTime = new DateTimeOffset(startDay.ToDateTime(TimeOnly.Parse(start)), TimeSpan.Zero),
        EndTime = new DateTimeOffset(endDay.ToDateTime(TimeOnly.Parse(end)), TimeSpan.Zero),
        Notes = notes,
        Status = status,
        GroupList = new ReportGroupList("#E04F5F", null),
        Other = workplace == null ? new() : new() { ["workplace"] = workplace }
    };

    /// <summary>
    /// Debian's aiosmtpd (python3-aiosmtpd) on a free port; it prints every mail it receives.
    /// </summary>
    private sealed class AiosmtpdServer : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new();

        public AiosmtpdServer()
        {
            // Binding a listener to port 0 finds a free port, which is released again so that
            // aiosmtpd can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // -u keeps python's output unbuffered so that each line reaches the handler as soon as
            // it is printed; -l gives the listen address.
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-u -m aiosmtpd -n -l 127.0.0.1:{Port}") { RedirectStandardOutput = true })!;
            // Lines arrive on another thread, hence the lock shared with WaitForMailsAsync.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            // Polls the port until aiosmtpd accepts a connection; after 50 failed attempts, about
            // 5 s, the exception filter lets the SocketException escape.
            for (var attempt = 0;; attempt++)
            {
                try { using var client = new TcpClient("127.0.0.1", Port); return; }
                catch (SocketException) when (attempt < 50) { Thread.Sleep(100); }
            }
        }

        public int Port { get; }

        public async Task<MimeMessage[]> WaitForMailsAsync(int count)
        {
            // Tries 300 times, 100 ms apart, for about 30 s, and then throws TimeoutException.
            for (var attempt = 0; attempt < 300; attempt++)
            {
                string output;
                lock (_output) output = _output.ToString();
                // aiosmtpd prints each mail between dashed MESSAGE FOLLOWS and END MESSAGE lines,
                // and each match is loaded as a MIME message.
                var mails = Regex.Matches(output, "-+ MESSAGE FOLLOWS -+\n(.*?)-+ END MESSAGE -+", RegexOptions.Singleline);
                if (mails.Count >= count)
                    return mails.Select(m => MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(m.Groups[1].Value)))).ToArray();
                await Task.Delay(100);
            }

            throw new TimeoutException("Not all mails arrived.");
        }

        public void Dispose()
        {
            // The process is killed because it never ends by itself.
            _process.Kill();
            _process.Dispose();
        }
    }
}
