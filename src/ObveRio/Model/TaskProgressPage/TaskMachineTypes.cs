/*
 * Two enums that name the states and the triggers of a task state machine; neither sets explicit
 * numeric values.
 */
namespace ObveRio.Model.TaskProgressPage
{
    public enum TaskMachineState
    {
        Initial,
        AutoCheck,
        CheckCompleted,
        CheckFailed,
        ReportIssue
    }

    public enum TaskMachineTrigger
    {
        GoAutoCheck,
        GoReportIssue,
        CheckItemPass,
        SkipCheckItem,
        CheckComplete,
        CheckItemFail,
        ReCheckItem
    }
}
