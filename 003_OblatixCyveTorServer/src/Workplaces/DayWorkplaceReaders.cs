namespace Oblatix.CyveTor.Server.Workplaces;

// DECLARED ONLY: filled by the daily report mail issue.
public class DayWorkplaceIntervalsReader;

public class DayWorkplaceSummaryReader;
