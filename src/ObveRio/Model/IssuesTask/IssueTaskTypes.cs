/*
 * Issue categories and sub-issue task kinds. Every IssueTaskTypes name starts with a
 * MainCategoryTypes name and an underscore. ToString gives each name exactly as written, so
 * renaming a member changes any text built from it.
 */
namespace ObveRio.Model.IssuesTask
{
    public enum MainCategoryTypes
    {
        download,
        content,
        hardware,
        tellemex
    }

    public enum IssueTaskTypes
    {
        content_blackscreen_task,
        content_crash_task,
        content_launch_failed_task,
        content_no_pic_in_helmet_task,
        content_other_task,
        content_quality_task,
        download_fail_task,
        download_slow_task,
        hardware_basestation_abnormal_task,
        hardware_controller_abnormal_task,
        hardware_helmet_abnormal_task,
        hardware_steamvr_error_code_task,
        tellemex_cant_find_content_task,
        tellemex_cant_install_task,
        tellemex_login_failed_task
    }
}
