namespace Braribex.Tellemex.Globalization.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Braribex.Tellemex.Globalization.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string all_capital {
            get {
                return ResourceManager.GetString("all_capital", resourceCulture);
            }
        }
        
        public static string App_Downloads_Title_Downloads {
            get {
                return ResourceManager.GetString("App_Downloads_Title_Downloads", resourceCulture);
            }
        }
        
        public static string App_Downloads_Tooltip_Downloads {
            get {
                return ResourceManager.GetString("App_Downloads_Tooltip_Downloads", resourceCulture);
            }
        }
        
        public static string App_Library_Tooltip_Library {
            get {
                return ResourceManager.GetString("App_Library_Tooltip_Library", resourceCulture);
            }
        }
        
        public static string App_Settings_Desc_Theme {
            get {
                return ResourceManager.GetString("App_Settings_Desc_Theme", resourceCulture);
            }
        }
        
        public static string App_Settings_Title_Theme {
            get {
                return ResourceManager.GetString("App_Settings_Title_Theme", resourceCulture);
            }
        }
        
        public static string App_Settings_Tooltip_Settings {
            get {
                return ResourceManager.GetString("App_Settings_Tooltip_Settings", resourceCulture);
            }
        }
        
        public static string App_Store_Tooltip_Store {
            get {
                return ResourceManager.GetString("App_Store_Tooltip_Store", resourceCulture);
            }
        }
        
        public static string App_Subscription_Tooltip_Subscription {
            get {
                return ResourceManager.GetString("App_Subscription_Tooltip_Subscription", resourceCulture);
            }
        }
        
        public static string apps_capital {
            get {
                return ResourceManager.GetString("apps_capital", resourceCulture);
            }
        }
        
        public static string ask_me_where_to_save_tellemex_content {
            get {
                return ResourceManager.GetString("ask_me_where_to_save_tellemex_content", resourceCulture);
            }
        }
        
        public static string btn_help_center_capital {
            get {
                return ResourceManager.GetString("btn_help_center_capital", resourceCulture);
            }
        }
        
        public static string btn_leave_now_capital {
            get {
                return ResourceManager.GetString("btn_leave_now_capital", resourceCulture);
            }
        }
        
        public static string btn_maybe_later_capital {
            get {
                return ResourceManager.GetString("btn_maybe_later_capital", resourceCulture);
            }
        }
        
        public static string btn_next_capital {
            get {
                return ResourceManager.GetString("btn_next_capital", resourceCulture);
            }
        }
        
        public static string btn_ok {
            get {
                return ResourceManager.GetString("btn_ok", resourceCulture);
            }
        }
        
        public static string btn_set_up_capital {
            get {
                return ResourceManager.GetString("btn_set_up_capital", resourceCulture);
            }
        }
        
        public static string btn_setup_accessory_capital {
            get {
                return ResourceManager.GetString("btn_setup_accessory_capital", resourceCulture);
            }
        }
        
        public static string btn_sure_capital {
            get {
                return ResourceManager.GetString("btn_sure_capital", resourceCulture);
            }
        }
        
        public static string btn_update_now {
            get {
                return ResourceManager.GetString("btn_update_now", resourceCulture);
            }
        }
        
        public static string cancel_capital {
            get {
                return ResourceManager.GetString("cancel_capital", resourceCulture);
            }
        }
        
        public static string caption_3033929 {
            get {
                return ResourceManager.GetString("caption_3033929", resourceCulture);
            }
        }
        
        public static string caption_client_out_of_date {
            get {
                return ResourceManager.GetString("caption_client_out_of_date", resourceCulture);
            }
        }
        
        public static string caption_update_driver {
            get {
                return ResourceManager.GetString("caption_update_driver", resourceCulture);
            }
        }
        
        public static string caption_tellemex_desktop_update {
            get {
                return ResourceManager.GetString("caption_tellemex_desktop_update", resourceCulture);
            }
        }
        
        public static string caption_tellemex_software_update {
            get {
                return ResourceManager.GetString("caption_tellemex_software_update", resourceCulture);
            }
        }
        
        public static string checking_for_updates {
            get {
                return ResourceManager.GetString("checking_for_updates", resourceCulture);
            }
        }
        
        public static string data_size_in_byte {
            get {
                return ResourceManager.GetString("data_size_in_byte", resourceCulture);
            }
        }
        
        public static string data_size_in_bytes {
            get {
                return ResourceManager.GetString("data_size_in_bytes", resourceCulture);
            }
        }
        
        public static string device_setup_accessory {
            get {
                return ResourceManager.GetString("device_setup_accessory", resourceCulture);
            }
        }
        
        public static string device_setup_button_install_capital {
            get {
                return ResourceManager.GetString("device_setup_button_install_capital", resourceCulture);
            }
        }
        
        public static string device_setup_button_retry_capital {
            get {
                return ResourceManager.GetString("device_setup_button_retry_capital", resourceCulture);
            }
        }
        
        public static string device_setup_button_skip_capital {
            get {
                return ResourceManager.GetString("device_setup_button_skip_capital", resourceCulture);
            }
        }
        
        public static string device_setup_button_view_setup_guide_capital {
            get {
                return ResourceManager.GetString("device_setup_button_view_setup_guide_capital", resourceCulture);
            }
        }
        
        public static string device_setup_complete_accessory_hint {
            get {
                return ResourceManager.GetString("device_setup_complete_accessory_hint", resourceCulture);
            }
        }
        
        public static string device_setup_complete_desc_line_1 {
            get {
                return ResourceManager.GetString("device_setup_complete_desc_line_1", resourceCulture);
            }
        }
        
        public static string device_setup_complete_desc_line_2 {
            get {
                return ResourceManager.GetString("device_setup_complete_desc_line_2", resourceCulture);
            }
        }
        
        public static string device_setup_desc_oculus_line_1 {
            get {
                return ResourceManager.GetString("device_setup_desc_oculus_line_1", resourceCulture);
            }
        }
        
        public static string device_setup_desc_oculus_line_2 {
            get {
                return ResourceManager.GetString("device_setup_desc_oculus_line_2", resourceCulture);
            }
        }
        
        public static string device_setup_desc_valve_index_line_1 {
            get {
                return ResourceManager.GetString("device_setup_desc_valve_index_line_1", resourceCulture);
            }
        }
        
        public static string device_setup_desc_valve_index_line_2 {
            get {
                return ResourceManager.GetString("device_setup_desc_valve_index_line_2", resourceCulture);
            }
        }
        
        public static string device_setup_desc_vive_wireless_adapter {
            get {
                return ResourceManager.GetString("device_setup_desc_vive_wireless_adapter", resourceCulture);
            }
        }
        
        public static string device_setup_desc_windows_mixed_reality_line_1 {
            get {
                return ResourceManager.GetString("device_setup_desc_windows_mixed_reality_line_1", resourceCulture);
            }
        }
        
        public static string device_setup_desc_windows_mixed_reality_line_2 {
            get {
                return ResourceManager.GetString("device_setup_desc_windows_mixed_reality_line_2", resourceCulture);
            }
        }
        
        public static string device_setup_detection_choose_device_model {
            get {
                return ResourceManager.GetString("device_setup_detection_choose_device_model", resourceCulture);
            }
        }
        
        public static string device_setup_detection_desc_oculus {
            get {
                return ResourceManager.GetString("device_setup_detection_desc_oculus", resourceCulture);
            }
        }
        
        public static string device_setup_detection_desc_vive {
            get {
                return ResourceManager.GetString("device_setup_detection_desc_vive", resourceCulture);
            }
        }
        
        public static string device_setup_detection_desc_windows_mixed_reality {
            get {
                return ResourceManager.GetString("device_setup_detection_desc_windows_mixed_reality", resourceCulture);
            }
        }
        
        public static string device_setup_detection_not_your_device {
            get {
                return ResourceManager.GetString("device_setup_detection_not_your_device", resourceCulture);
            }
        }
        
        public static string device_setup_faq {
            get {
                return ResourceManager.GetString("device_setup_faq", resourceCulture);
            }
        }
        
        public static string device_setup_launch_error_caption {
            get {
                return ResourceManager.GetString("device_setup_launch_error_caption", resourceCulture);
            }
        }
        
        public static string device_setup_launch_error_description {
            get {
                return ResourceManager.GetString("device_setup_launch_error_description", resourceCulture);
            }
        }
        
        public static string device_setup_page_desc_download_in_progress_line_1 {
            get {
                return ResourceManager.GetString("device_setup_page_desc_download_in_progress_line_1", resourceCulture);
            }
        }
        
        public static string device_setup_page_desc_download_in_progress_line_1_2 {
            get {
                return ResourceManager.GetString("device_setup_page_desc_download_in_progress_line_1_2", resourceCulture);
            }
        }
        
        public static string device_setup_page_desc_download_in_progress_line_2 {
            get {
                return ResourceManager.GetString("device_setup_page_desc_download_in_progress_line_2", resourceCulture);
            }
        }
        
        public static string device_setup_page_desc_download_in_progress_line_2_2 {
            get {
                return ResourceManager.GetString("device_setup_page_desc_download_in_progress_line_2_2", resourceCulture);
            }
        }
        
        public static string device_setup_page_desc_download_in_progress_line_3_2 {
            get {
                return ResourceManager.GetString("device_setup_page_desc_download_in_progress_line_3_2", resourceCulture);
            }
        }
        
        public static string device_setup_page_desc_download_steam_vr {
            get {
                return ResourceManager.GetString("device_setup_page_desc_download_steam_vr", resourceCulture);
            }
        }
        
        public static string device_setup_page_desc_install_device_setup_line_1 {
            get {
                return ResourceManager.GetString("device_setup_page_desc_install_device_setup_line_1", resourceCulture);
            }
        }
        
        public static string device_setup_page_desc_install_device_setup_line_2 {
            get {
                return ResourceManager.GetString("device_setup_page_desc_install_device_setup_line_2", resourceCulture);
            }
        }
        
        public static string device_setup_page_desc_skip_device_setup {
            get {
                return ResourceManager.GetString("device_setup_page_desc_skip_device_setup", resourceCulture);
            }
        }
        
        public static string device_setup_page_title_device_setup_capital {
            get {
                return ResourceManager.GetString("device_setup_page_title_device_setup_capital", resourceCulture);
            }
        }
        
        public static string device_setup_page_title_download_failed_capital {
            get {
                return ResourceManager.GetString("device_setup_page_title_download_failed_capital", resourceCulture);
            }
        }
        
        public static string device_setup_page_title_download_in_progress_capital {
            get {
                return ResourceManager.GetString("device_setup_page_title_download_in_progress_capital", resourceCulture);
            }
        }
        
        public static string device_setup_page_title_download_in_progress_capital_2 {
            get {
                return ResourceManager.GetString("device_setup_page_title_download_in_progress_capital_2", resourceCulture);
            }
        }
        
        public static string device_setup_page_title_download_steam_vr_capital {
            get {
                return ResourceManager.GetString("device_setup_page_title_download_steam_vr_capital", resourceCulture);
            }
        }
        
        public static string device_setup_page_title_install_device_setup_capital {
            get {
                return ResourceManager.GetString("device_setup_page_title_install_device_setup_capital", resourceCulture);
            }
        }
        
        public static string device_setup_page_title_skip_device_setup_capital {
            get {
                return ResourceManager.GetString("device_setup_page_title_skip_device_setup_capital", resourceCulture);
            }
        }
        
        public static string device_setup_set_up_devices_later {
            get {
                return ResourceManager.GetString("device_setup_set_up_devices_later", resourceCulture);
            }
        }
        
        public static string device_setup_sidebar_desc {
            get {
                return ResourceManager.GetString("device_setup_sidebar_desc", resourceCulture);
            }
        }
        
        public static string device_setup_sidebar_desc_line_2 {
            get {
                return ResourceManager.GetString("device_setup_sidebar_desc_line_2", resourceCulture);
            }
        }
        
        public static string device_setup_title_oculus_rift {
            get {
                return ResourceManager.GetString("device_setup_title_oculus_rift", resourceCulture);
            }
        }
        
        public static string device_setup_title_oculus_rift_series {
            get {
                return ResourceManager.GetString("device_setup_title_oculus_rift_series", resourceCulture);
            }
        }
        
        public static string device_setup_title_valve_index {
            get {
                return ResourceManager.GetString("device_setup_title_valve_index", resourceCulture);
            }
        }
        
        public static string device_setup_title_vive_cosmos {
            get {
                return ResourceManager.GetString("device_setup_title_vive_cosmos", resourceCulture);
            }
        }
        
        public static string device_setup_title_vive_pro_eye {
            get {
                return ResourceManager.GetString("device_setup_title_vive_pro_eye", resourceCulture);
            }
        }
        
        public static string device_setup_title_vive_pro_full_kit {
            get {
                return ResourceManager.GetString("device_setup_title_vive_pro_full_kit", resourceCulture);
            }
        }
        
        public static string device_setup_title_vive_pro_hmd {
            get {
                return ResourceManager.GetString("device_setup_title_vive_pro_hmd", resourceCulture);
            }
        }
        
        public static string device_setup_title_vive_pro_starter_kit {
            get {
                return ResourceManager.GetString("device_setup_title_vive_pro_starter_kit", resourceCulture);
            }
        }
        
        public static string device_setup_title_vive_vr_system {
            get {
                return ResourceManager.GetString("device_setup_title_vive_vr_system", resourceCulture);
            }
        }
        
        public static string device_setup_title_vive_wireless_adapter {
            get {
                return ResourceManager.GetString("device_setup_title_vive_wireless_adapter", resourceCulture);
            }
        }
        
        public static string device_setup_title_windows_mixed_reality {
            get {
                return ResourceManager.GetString("device_setup_title_windows_mixed_reality", resourceCulture);
            }
        }
        
        public static string device_setup_vr_system {
            get {
                return ResourceManager.GetString("device_setup_vr_system", resourceCulture);
            }
        }
        
        public static string dig_account_social_update_cancel_description {
            get {
                return ResourceManager.GetString("dig_account_social_update_cancel_description", resourceCulture);
            }
        }
        
        public static string dig_account_social_update_cancel_title {
            get {
                return ResourceManager.GetString("dig_account_social_update_cancel_title", resourceCulture);
            }
        }
        
        public static string disk_free_space {
            get {
                return ResourceManager.GetString("disk_free_space", resourceCulture);
            }
        }
        
        public static string disk_free_space_in_byte {
            get {
                return ResourceManager.GetString("disk_free_space_in_byte", resourceCulture);
            }
        }
        
        public static string disk_free_space_in_bytes {
            get {
                return ResourceManager.GetString("disk_free_space_in_bytes", resourceCulture);
            }
        }
        
        public static string do_not_show_again {
            get {
                return ResourceManager.GetString("do_not_show_again", resourceCulture);
            }
        }
        
        public static string download_location {
            get {
                return ResourceManager.GetString("download_location", resourceCulture);
            }
        }
        
        public static string download_validation_error_disk_space_not_enough {
            get {
                return ResourceManager.GetString("download_validation_error_disk_space_not_enough", resourceCulture);
            }
        }
        
        public static string download_validation_error_file_path_too_long {
            get {
                return ResourceManager.GetString("download_validation_error_file_path_too_long", resourceCulture);
            }
        }
        
        public static string download_validation_error_file_system_not_suitable {
            get {
                return ResourceManager.GetString("download_validation_error_file_system_not_suitable", resourceCulture);
            }
        }
        
        public static string download_validation_error_path_not_found {
            get {
                return ResourceManager.GetString("download_validation_error_path_not_found", resourceCulture);
            }
        }
        
        public static string free_space {
            get {
                return ResourceManager.GetString("free_space", resourceCulture);
            }
        }
        
        public static string games_capital {
            get {
                return ResourceManager.GetString("games_capital", resourceCulture);
            }
        }
        
        public static string global_search_all_capital {
            get {
                return ResourceManager.GetString("global_search_all_capital", resourceCulture);
            }
        }
        
        public static string global_search_apps {
            get {
                return ResourceManager.GetString("global_search_apps", resourceCulture);
            }
        }
        
        public static string global_search_apps_capital {
            get {
                return ResourceManager.GetString("global_search_apps_capital", resourceCulture);
            }
        }
        
        public static string global_search_games {
            get {
                return ResourceManager.GetString("global_search_games", resourceCulture);
            }
        }
        
        public static string global_search_games_capital {
            get {
                return ResourceManager.GetString("global_search_games_capital", resourceCulture);
            }
        }
        
        public static string global_search_hint_text {
            get {
                return ResourceManager.GetString("global_search_hint_text", resourceCulture);
            }
        }
        
        public static string global_search_library {
            get {
                return ResourceManager.GetString("global_search_library", resourceCulture);
            }
        }
        
        public static string global_search_library_capital {
            get {
                return ResourceManager.GetString("global_search_library_capital", resourceCulture);
            }
        }
        
        public static string global_search_videos_capital {
            get {
                return ResourceManager.GetString("global_search_videos_capital", resourceCulture);
            }
        }
        
        public static string go_to_library {
            get {
                return ResourceManager.GetString("go_to_library", resourceCulture);
            }
        }
        
        public static string go_to_tellemex {
            get {
                return ResourceManager.GetString("go_to_tellemex", resourceCulture);
            }
        }
        
        public static string hardware_control_cmd_sleep {
            get {
                return ResourceManager.GetString("hardware_control_cmd_sleep", resourceCulture);
            }
        }
        
        public static string hardware_control_name {
            get {
                return ResourceManager.GetString("hardware_control_name", resourceCulture);
            }
        }
        
        public static string have_problem_with_sign_in_hint_message {
            get {
                return ResourceManager.GetString("have_problem_with_sign_in_hint_message", resourceCulture);
            }
        }
        
        public static string help_center {
            get {
                return ResourceManager.GetString("help_center", resourceCulture);
            }
        }
        
        public static string braribex_account_menu_settings {
            get {
                return ResourceManager.GetString("braribex_account_menu_settings", resourceCulture);
            }
        }
        
        public static string braribex_account_menu_sign_out {
            get {
                return ResourceManager.GetString("braribex_account_menu_sign_out", resourceCulture);
            }
        }
        
        public static string infinity_capital {
            get {
                return ResourceManager.GetString("infinity_capital", resourceCulture);
            }
        }
        
        public static string leaving_tellemex_on_setup_mode_warning_message_2 {
            get {
                return ResourceManager.GetString("leaving_tellemex_on_setup_mode_warning_message_2", resourceCulture);
            }
        }
        
        public static string leaving_tellemex_on_setup_mode_warning_message_3 {
            get {
                return ResourceManager.GetString("leaving_tellemex_on_setup_mode_warning_message_3", resourceCulture);
            }
        }
        
        public static string leaving_tellemex_warning_message_2 {
            get {
                return ResourceManager.GetString("leaving_tellemex_warning_message_2", resourceCulture);
            }
        }
        
        public static string library_action_open_msg {
            get {
                return ResourceManager.GetString("library_action_open_msg", resourceCulture);
            }
        }
        
        public static string library_actionbtn_install {
            get {
                return ResourceManager.GetString("library_actionbtn_install", resourceCulture);
            }
        }
        
        public static string library_actionbtn_open {
            get {
                return ResourceManager.GetString("library_actionbtn_open", resourceCulture);
            }
        }
        
        public static string library_actionbtn_purchase {
            get {
                return ResourceManager.GetString("library_actionbtn_purchase", resourceCulture);
            }
        }
        
        public static string library_actionbtn_update {
            get {
                return ResourceManager.GetString("library_actionbtn_update", resourceCulture);
            }
        }
        
        public static string library_button_cancel {
            get {
                return ResourceManager.GetString("library_button_cancel", resourceCulture);
            }
        }
        
        public static string library_button_delete {
            get {
                return ResourceManager.GetString("library_button_delete", resourceCulture);
            }
        }
        
        public static string library_button_download {
            get {
                return ResourceManager.GetString("library_button_download", resourceCulture);
            }
        }
        
        public static string library_button_download_capital {
            get {
                return ResourceManager.GetString("library_button_download_capital", resourceCulture);
            }
        }
        
        public static string library_button_install {
            get {
                return ResourceManager.GetString("library_button_install", resourceCulture);
            }
        }
        
        public static string library_button_launch {
            get {
                return ResourceManager.GetString("library_button_launch", resourceCulture);
            }
        }
        
        public static string library_button_pause {
            get {
                return ResourceManager.GetString("library_button_pause", resourceCulture);
            }
        }
        
        public static string library_button_play_capital {
            get {
                return ResourceManager.GetString("library_button_play_capital", resourceCulture);
            }
        }
        
        public static string library_button_purchase_capital {
            get {
                return ResourceManager.GetString("library_button_purchase_capital", resourceCulture);
            }
        }
        
        public static string library_button_resume {
            get {
                return ResourceManager.GetString("library_button_resume", resourceCulture);
            }
        }
        
        public static string library_button_uninstall {
            get {
                return ResourceManager.GetString("library_button_uninstall", resourceCulture);
            }
        }
        
        public static string library_button_uninstall_capital {
            get {
                return ResourceManager.GetString("library_button_uninstall_capital", resourceCulture);
            }
        }
        
        public static string library_button_update {
            get {
                return ResourceManager.GetString("library_button_update", resourceCulture);
            }
        }
        
        public static string library_button_update_capital {
            get {
                return ResourceManager.GetString("library_button_update_capital", resourceCulture);
            }
        }
        
        public static string library_dialog_manage_dlc_enabled_items {
            get {
                return ResourceManager.GetString("library_dialog_manage_dlc_enabled_items", resourceCulture);
            }
        }
        
        public static string library_dialog_manage_dlc_purchase_date {
            get {
                return ResourceManager.GetString("library_dialog_manage_dlc_purchase_date", resourceCulture);
            }
        }
        
        public static string library_dialog_manage_dlc_title {
            get {
                return ResourceManager.GetString("library_dialog_manage_dlc_title", resourceCulture);
            }
        }
        
        public static string library_dialog_manage_dlc_view_more {
            get {
                return ResourceManager.GetString("library_dialog_manage_dlc_view_more", resourceCulture);
            }
        }
        
        public static string library_dig_cancel_body {
            get {
                return ResourceManager.GetString("library_dig_cancel_body", resourceCulture);
            }
        }
        
        public static string library_dig_cancel_body_2 {
            get {
                return ResourceManager.GetString("library_dig_cancel_body_2", resourceCulture);
            }
        }
        
        public static string library_dig_cancel_btn {
            get {
                return ResourceManager.GetString("library_dig_cancel_btn", resourceCulture);
            }
        }
        
        public static string library_dig_cancel_download_btn {
            get {
                return ResourceManager.GetString("library_dig_cancel_download_btn", resourceCulture);
            }
        }
        
        public static string library_dig_cancel_title {
            get {
                return ResourceManager.GetString("library_dig_cancel_title", resourceCulture);
            }
        }
        
        public static string library_dig_content_no_longer_available_title {
            get {
                return ResourceManager.GetString("library_dig_content_no_longer_available_title", resourceCulture);
            }
        }
        
        public static string library_dig_continue_btn {
            get {
                return ResourceManager.GetString("library_dig_continue_btn", resourceCulture);
            }
        }
        
        public static string library_dig_delete_all_data_body {
            get {
                return ResourceManager.GetString("library_dig_delete_all_data_body", resourceCulture);
            }
        }
        
        public static string library_dig_delete_all_data_btn {
            get {
                return ResourceManager.GetString("library_dig_delete_all_data_btn", resourceCulture);
            }
        }
        
        public static string library_dig_delete_all_data_title {
            get {
                return ResourceManager.GetString("library_dig_delete_all_data_title", resourceCulture);
            }
        }
        
        public static string library_dig_eye_runtime_caption_2 {
            get {
                return ResourceManager.GetString("library_dig_eye_runtime_caption_2", resourceCulture);
            }
        }
        
        public static string library_dig_eye_runtime_caption_capital {
            get {
                return ResourceManager.GetString("library_dig_eye_runtime_caption_capital", resourceCulture);
            }
        }
        
        public static string library_dig_eye_runtime_caption_capital_2 {
            get {
                return ResourceManager.GetString("library_dig_eye_runtime_caption_capital_2", resourceCulture);
            }
        }
        
        public static string library_dig_eye_runtime_description {
            get {
                return ResourceManager.GetString("library_dig_eye_runtime_description", resourceCulture);
            }
        }
        
        public static string library_dig_eye_runtime_description_2 {
            get {
                return ResourceManager.GetString("library_dig_eye_runtime_description_2", resourceCulture);
            }
        }
        
        public static string library_dig_incompatible_body {
            get {
                return ResourceManager.GetString("library_dig_incompatible_body", resourceCulture);
            }
        }
        
        public static string library_dig_incompatible_title {
            get {
                return ResourceManager.GetString("library_dig_incompatible_title", resourceCulture);
            }
        }
        
        public static string library_dig_install_btn {
            get {
                return ResourceManager.GetString("library_dig_install_btn", resourceCulture);
            }
        }
        
        public static string library_dig_later_btn_capital {
            get {
                return ResourceManager.GetString("library_dig_later_btn_capital", resourceCulture);
            }
        }
        
        public static string library_dig_leave_beta_body {
            get {
                return ResourceManager.GetString("library_dig_leave_beta_body", resourceCulture);
            }
        }
        
        public static string library_dig_leave_beta_title {
            get {
                return ResourceManager.GetString("library_dig_leave_beta_title", resourceCulture);
            }
        }
        
        public static string library_dig_leave_btn {
            get {
                return ResourceManager.GetString("library_dig_leave_btn", resourceCulture);
            }
        }
        
        public static string library_dig_missing_wmr_driver_caption {
            get {
                return ResourceManager.GetString("library_dig_missing_wmr_driver_caption", resourceCulture);
            }
        }
        
        public static string library_dig_missing_wmr_driver_description {
            get {
                return ResourceManager.GetString("library_dig_missing_wmr_driver_description", resourceCulture);
            }
        }
        
        public static string library_dig_remove_body {
            get {
                return ResourceManager.GetString("library_dig_remove_body", resourceCulture);
            }
        }
        
        public static string library_dig_remove_btn {
            get {
                return ResourceManager.GetString("library_dig_remove_btn", resourceCulture);
            }
        }
        
        public static string library_dig_remove_data_body {
            get {
                return ResourceManager.GetString("library_dig_remove_data_body", resourceCulture);
            }
        }
        
        public static string library_dig_remove_data_btn {
            get {
                return ResourceManager.GetString("library_dig_remove_data_btn", resourceCulture);
            }
        }
        
        public static string library_dig_remove_data_title {
            get {
                return ResourceManager.GetString("library_dig_remove_data_title", resourceCulture);
            }
        }
        
        public static string library_dig_remove_title {
            get {
                return ResourceManager.GetString("library_dig_remove_title", resourceCulture);
            }
        }
        
        public static string library_dig_repair_body {
            get {
                return ResourceManager.GetString("library_dig_repair_body", resourceCulture);
            }
        }
        
        public static string library_dig_repair_btn {
            get {
                return ResourceManager.GetString("library_dig_repair_btn", resourceCulture);
            }
        }
        
        public static string library_dig_repair_title {
            get {
                return ResourceManager.GetString("library_dig_repair_title", resourceCulture);
            }
        }
        
        public static string library_dig_review_characters {
            get {
                return ResourceManager.GetString("library_dig_review_characters", resourceCulture);
            }
        }
        
        public static string library_dig_review_title {
            get {
                return ResourceManager.GetString("library_dig_review_title", resourceCulture);
            }
        }
        
        public static string library_dig_seats_body {
            get {
                return ResourceManager.GetString("library_dig_seats_body", resourceCulture);
            }
        }
        
        public static string library_dig_seats_title {
            get {
                return ResourceManager.GetString("library_dig_seats_title", resourceCulture);
            }
        }
        
        public static string library_dig_submit_btn {
            get {
                return ResourceManager.GetString("library_dig_submit_btn", resourceCulture);
            }
        }
        
        public static string library_dig_subscription_opt_out_body {
            get {
                return ResourceManager.GetString("library_dig_subscription_opt_out_body", resourceCulture);
            }
        }
        
        public static string library_dig_subscription_opt_out_title {
            get {
                return ResourceManager.GetString("library_dig_subscription_opt_out_title", resourceCulture);
            }
        }
        
        public static string library_dig_subscription_payment_declined_body {
            get {
                return ResourceManager.GetString("library_dig_subscription_payment_declined_body", resourceCulture);
            }
        }
        
        public static string library_dig_subscription_payment_declined_title {
            get {
                return ResourceManager.GetString("library_dig_subscription_payment_declined_title", resourceCulture);
            }
        }
        
        public static string library_dig_subscription_renewal_body {
            get {
                return ResourceManager.GetString("library_dig_subscription_renewal_body", resourceCulture);
            }
        }
        
        public static string library_dig_subscription_renewal_title {
            get {
                return ResourceManager.GetString("library_dig_subscription_renewal_title", resourceCulture);
            }
        }
        
        public static string library_dig_uninstall_body {
            get {
                return ResourceManager.GetString("library_dig_uninstall_body", resourceCulture);
            }
        }
        
        public static string library_dig_uninstall_body_2 {
            get {
                return ResourceManager.GetString("library_dig_uninstall_body_2", resourceCulture);
            }
        }
        
        public static string library_dig_uninstall_btn {
            get {
                return ResourceManager.GetString("library_dig_uninstall_btn", resourceCulture);
            }
        }
        
        public static string library_dig_uninstall_title {
            get {
                return ResourceManager.GetString("library_dig_uninstall_title", resourceCulture);
            }
        }
        
        public static string library_dig_uninstall_title_2 {
            get {
                return ResourceManager.GetString("library_dig_uninstall_title_2", resourceCulture);
            }
        }
        
        public static string library_dig_tellemex_opt_out_body {
            get {
                return ResourceManager.GetString("library_dig_tellemex_opt_out_body", resourceCulture);
            }
        }
        
        public static string library_dig_tellemex_opt_out_title {
            get {
                return ResourceManager.GetString("library_dig_tellemex_opt_out_title", resourceCulture);
            }
        }
        
        public static string library_download_disk_error {
            get {
                return ResourceManager.GetString("library_download_disk_error", resourceCulture);
            }
        }
        
        public static string library_download_disk_error_capital {
            get {
                return ResourceManager.GetString("library_download_disk_error_capital", resourceCulture);
            }
        }
        
        public static string library_download_downloading {
            get {
                return ResourceManager.GetString("library_download_downloading", resourceCulture);
            }
        }
        
        public static string library_download_downloading_captical {
            get {
                return ResourceManager.GetString("library_download_downloading_captical", resourceCulture);
            }
        }
        
        public static string library_download_file_deleting {
            get {
                return ResourceManager.GetString("library_download_file_deleting", resourceCulture);
            }
        }
        
        public static string library_download_file_hash_incorrect_error {
            get {
                return ResourceManager.GetString("library_download_file_hash_incorrect_error", resourceCulture);
            }
        }
        
        public static string library_download_file_hash_verifying {
            get {
                return ResourceManager.GetString("library_download_file_hash_verifying", resourceCulture);
            }
        }
        
        public static string library_download_file_hash_verifying_capital {
            get {
                return ResourceManager.GetString("library_download_file_hash_verifying_capital", resourceCulture);
            }
        }
        
        public static string library_download_installing {
            get {
                return ResourceManager.GetString("library_download_installing", resourceCulture);
            }
        }
        
        public static string library_download_installing_2 {
            get {
                return ResourceManager.GetString("library_download_installing_2", resourceCulture);
            }
        }
        
        public static string library_download_installing_2_capital {
            get {
                return ResourceManager.GetString("library_download_installing_2_capital", resourceCulture);
            }
        }
        
        public static string library_download_insufficient_disk_space_error {
            get {
                return ResourceManager.GetString("library_download_insufficient_disk_space_error", resourceCulture);
            }
        }
        
        public static string library_download_insufficient_disk_space_error_capital {
            get {
                return ResourceManager.GetString("library_download_insufficient_disk_space_error_capital", resourceCulture);
            }
        }
        
        public static string library_download_internal_error {
            get {
                return ResourceManager.GetString("library_download_internal_error", resourceCulture);
            }
        }
        
        public static string library_download_internal_error_capital {
            get {
                return ResourceManager.GetString("library_download_internal_error_capital", resourceCulture);
            }
        }
        
        public static string library_download_missing_urls_error {
            get {
                return ResourceManager.GetString("library_download_missing_urls_error", resourceCulture);
            }
        }
        
        public static string library_download_no_stable_internet_connection_error {
            get {
                return ResourceManager.GetString("library_download_no_stable_internet_connection_error", resourceCulture);
            }
        }
        
        public static string library_download_no_stable_internet_connection_error_capital {
            get {
                return ResourceManager.GetString("library_download_no_stable_internet_connection_error_capital", resourceCulture);
            }
        }
        
        public static string library_download_paused {
            get {
                return ResourceManager.GetString("library_download_paused", resourceCulture);
            }
        }
        
        public static string library_download_paused_capital {
            get {
                return ResourceManager.GetString("library_download_paused_capital", resourceCulture);
            }
        }
        
        public static string library_download_progress {
            get {
                return ResourceManager.GetString("library_download_progress", resourceCulture);
            }
        }
        
        public static string library_download_rate {
            get {
                return ResourceManager.GetString("library_download_rate", resourceCulture);
            }
        }
        
        public static string library_download_server_bad_response_error {
            get {
                return ResourceManager.GetString("library_download_server_bad_response_error", resourceCulture);
            }
        }
        
        public static string library_download_server_bad_response_error_capital {
            get {
                return ResourceManager.GetString("library_download_server_bad_response_error_capital", resourceCulture);
            }
        }
        
        public static string library_download_server_error {
            get {
                return ResourceManager.GetString("library_download_server_error", resourceCulture);
            }
        }
        
        public static string library_download_time_remaining {
            get {
                return ResourceManager.GetString("library_download_time_remaining", resourceCulture);
            }
        }
        
        public static string library_download_waiting_download {
            get {
                return ResourceManager.GetString("library_download_waiting_download", resourceCulture);
            }
        }
        
        public static string library_download_waiting_download_capital {
            get {
                return ResourceManager.GetString("library_download_waiting_download_capital", resourceCulture);
            }
        }
        
        public static string library_empty_content_msg_infinity {
            get {
                return ResourceManager.GetString("library_empty_content_msg_infinity", resourceCulture);
            }
        }
        
        public static string library_empty_content_msg_subscription {
            get {
                return ResourceManager.GetString("library_empty_content_msg_subscription", resourceCulture);
            }
        }
        
        public static string library_empty_content_msg1 {
            get {
                return ResourceManager.GetString("library_empty_content_msg1", resourceCulture);
            }
        }
        
        public static string library_empty_content_msg2 {
            get {
                return ResourceManager.GetString("library_empty_content_msg2", resourceCulture);
            }
        }
        
        public static string library_empty_content_search_mode_msg2 {
            get {
                return ResourceManager.GetString("library_empty_content_search_mode_msg2", resourceCulture);
            }
        }
        
        public static string library_expiry_date {
            get {
                return ResourceManager.GetString("library_expiry_date", resourceCulture);
            }
        }
        
        public static string library_filter_actively_subscribed_content {
            get {
                return ResourceManager.GetString("library_filter_actively_subscribed_content", resourceCulture);
            }
        }
        
        public static string library_filter_all {
            get {
                return ResourceManager.GetString("library_filter_all", resourceCulture);
            }
        }
        
        public static string library_filter_all_capital {
            get {
                return ResourceManager.GetString("library_filter_all_capital", resourceCulture);
            }
        }
        
        public static string library_filter_beta {
            get {
                return ResourceManager.GetString("library_filter_beta", resourceCulture);
            }
        }
        
        public static string library_filter_by {
            get {
                return ResourceManager.GetString("library_filter_by", resourceCulture);
            }
        }
        
        public static string library_filter_dlc {
            get {
                return ResourceManager.GetString("library_filter_dlc", resourceCulture);
            }
        }
        
        public static string library_filter_dlc_capital {
            get {
                return ResourceManager.GetString("library_filter_dlc_capital", resourceCulture);
            }
        }
        
        public static string library_filter_downloading_capital {
            get {
                return ResourceManager.GetString("library_filter_downloading_capital", resourceCulture);
            }
        }
        
        public static string library_filter_expirde_subscribed_content {
            get {
                return ResourceManager.GetString("library_filter_expirde_subscribed_content", resourceCulture);
            }
        }
        
        public static string library_filter_infinity {
            get {
                return ResourceManager.GetString("library_filter_infinity", resourceCulture);
            }
        }
        
        public static string library_filter_install_available {
            get {
                return ResourceManager.GetString("library_filter_install_available", resourceCulture);
            }
        }
        
        public static string library_filter_install_available_capital {
            get {
                return ResourceManager.GetString("library_filter_install_available_capital", resourceCulture);
            }
        }
        
        public static string library_filter_installed {
            get {
                return ResourceManager.GetString("library_filter_installed", resourceCulture);
            }
        }
        
        public static string library_filter_installed_capital {
            get {
                return ResourceManager.GetString("library_filter_installed_capital", resourceCulture);
            }
        }
        
        public static string library_filter_my_activity {
            get {
                return ResourceManager.GetString("library_filter_my_activity", resourceCulture);
            }
        }
        
        public static string library_filter_my_subscription {
            get {
                return ResourceManager.GetString("library_filter_my_subscription", resourceCulture);
            }
        }
        
        public static string library_filter_need_download {
            get {
                return ResourceManager.GetString("library_filter_need_download", resourceCulture);
            }
        }
        
        public static string library_filter_on_my_device {
            get {
                return ResourceManager.GetString("library_filter_on_my_device", resourceCulture);
            }
        }
        
        public static string library_filter_on_my_device_2 {
            get {
                return ResourceManager.GetString("library_filter_on_my_device_2", resourceCulture);
            }
        }
        
        public static string library_filter_paid {
            get {
                return ResourceManager.GetString("library_filter_paid", resourceCulture);
            }
        }
        
        public static string library_filter_ready_to_download {
            get {
                return ResourceManager.GetString("library_filter_ready_to_download", resourceCulture);
            }
        }
        
        public static string library_filter_ready_to_play {
            get {
                return ResourceManager.GetString("library_filter_ready_to_play", resourceCulture);
            }
        }
        
        public static string library_filter_subscribed {
            get {
                return ResourceManager.GetString("library_filter_subscribed", resourceCulture);
            }
        }
        
        public static string library_filter_subscribed_capital {
            get {
                return ResourceManager.GetString("library_filter_subscribed_capital", resourceCulture);
            }
        }
        
        public static string library_filter_update_available {
            get {
                return ResourceManager.GetString("library_filter_update_available", resourceCulture);
            }
        }
        
        public static string library_filter_update_available_capital {
            get {
                return ResourceManager.GetString("library_filter_update_available_capital", resourceCulture);
            }
        }
        
        public static string library_filter_tellemex_purchased {
            get {
                return ResourceManager.GetString("library_filter_tellemex_purchased", resourceCulture);
            }
        }
        
        public static string library_launch_failed {
            get {
                return ResourceManager.GetString("library_launch_failed", resourceCulture);
            }
        }
        
        public static string library_notice_active {
            get {
                return ResourceManager.GetString("library_notice_active", resourceCulture);
            }
        }
        
        public static string library_notice_expired {
            get {
                return ResourceManager.GetString("library_notice_expired", resourceCulture);
            }
        }
        
        public static string library_notice_imcompatible {
            get {
                return ResourceManager.GetString("library_notice_imcompatible", resourceCulture);
            }
        }
        
        public static string library_notice_install_available {
            get {
                return ResourceManager.GetString("library_notice_install_available", resourceCulture);
            }
        }
        
        public static string library_notice_new_dlc {
            get {
                return ResourceManager.GetString("library_notice_new_dlc", resourceCulture);
            }
        }
        
        public static string library_notice_update_available {
            get {
                return ResourceManager.GetString("library_notice_update_available", resourceCulture);
            }
        }
        
        public static string library_refresh {
            get {
                return ResourceManager.GetString("library_refresh", resourceCulture);
            }
        }
        
        public static string library_search_back_to_library {
            get {
                return ResourceManager.GetString("library_search_back_to_library", resourceCulture);
            }
        }
        
        public static string library_search_library {
            get {
                return ResourceManager.GetString("library_search_library", resourceCulture);
            }
        }
        
        public static string library_search_result {
            get {
                return ResourceManager.GetString("library_search_result", resourceCulture);
            }
        }
        
        public static string library_search_result_msg {
            get {
                return ResourceManager.GetString("library_search_result_msg", resourceCulture);
            }
        }
        
        public static string library_search_tellemex {
            get {
                return ResourceManager.GetString("library_search_tellemex", resourceCulture);
            }
        }
        
        public static string library_sort_a_to_z {
            get {
                return ResourceManager.GetString("library_sort_a_to_z", resourceCulture);
            }
        }
        
        public static string library_sort_alphabet_ascending {
            get {
                return ResourceManager.GetString("library_sort_alphabet_ascending", resourceCulture);
            }
        }
        
        public static string library_sort_alphabet_descending {
            get {
                return ResourceManager.GetString("library_sort_alphabet_descending", resourceCulture);
            }
        }
        
        public static string library_sort_by {
            get {
                return ResourceManager.GetString("library_sort_by", resourceCulture);
            }
        }
        
        public static string library_sort_most_played {
            get {
                return ResourceManager.GetString("library_sort_most_played", resourceCulture);
            }
        }
        
        public static string library_sort_oldest {
            get {
                return ResourceManager.GetString("library_sort_oldest", resourceCulture);
            }
        }
        
        public static string library_sort_purchased {
            get {
                return ResourceManager.GetString("library_sort_purchased", resourceCulture);
            }
        }
        
        public static string library_sort_recent {
            get {
                return ResourceManager.GetString("library_sort_recent", resourceCulture);
            }
        }
        
        public static string library_sort_recent_installed {
            get {
                return ResourceManager.GetString("library_sort_recent_installed", resourceCulture);
            }
        }
        
        public static string library_sort_recent_played {
            get {
                return ResourceManager.GetString("library_sort_recent_played", resourceCulture);
            }
        }
        
        public static string library_sort_status {
            get {
                return ResourceManager.GetString("library_sort_status", resourceCulture);
            }
        }
        
        public static string library_state_downloaded {
            get {
                return ResourceManager.GetString("library_state_downloaded", resourceCulture);
            }
        }
        
        public static string library_state_downloading {
            get {
                return ResourceManager.GetString("library_state_downloading", resourceCulture);
            }
        }
        
        public static string library_state_drm_error {
            get {
                return ResourceManager.GetString("library_state_drm_error", resourceCulture);
            }
        }
        
        public static string library_state_error {
            get {
                return ResourceManager.GetString("library_state_error", resourceCulture);
            }
        }
        
        public static string library_state_installed {
            get {
                return ResourceManager.GetString("library_state_installed", resourceCulture);
            }
        }
        
        public static string library_state_installing {
            get {
                return ResourceManager.GetString("library_state_installing", resourceCulture);
            }
        }
        
        public static string library_state_new {
            get {
                return ResourceManager.GetString("library_state_new", resourceCulture);
            }
        }
        
        public static string library_state_not_downloaded {
            get {
                return ResourceManager.GetString("library_state_not_downloaded", resourceCulture);
            }
        }
        
        public static string library_state_paused {
            get {
                return ResourceManager.GetString("library_state_paused", resourceCulture);
            }
        }
        
        public static string library_state_queued {
            get {
                return ResourceManager.GetString("library_state_queued", resourceCulture);
            }
        }
        
        public static string library_state_retry {
            get {
                return ResourceManager.GetString("library_state_retry", resourceCulture);
            }
        }
        
        public static string library_state_update {
            get {
                return ResourceManager.GetString("library_state_update", resourceCulture);
            }
        }
        
        public static string library_submenu_delete_all_data {
            get {
                return ResourceManager.GetString("library_submenu_delete_all_data", resourceCulture);
            }
        }
        
        public static string library_submenu_leave_beta {
            get {
                return ResourceManager.GetString("library_submenu_leave_beta", resourceCulture);
            }
        }
        
        public static string library_submenu_manage_dlc {
            get {
                return ResourceManager.GetString("library_submenu_manage_dlc", resourceCulture);
            }
        }
        
        public static string library_submenu_remove {
            get {
                return ResourceManager.GetString("library_submenu_remove", resourceCulture);
            }
        }
        
        public static string library_submenu_remove_data {
            get {
                return ResourceManager.GetString("library_submenu_remove_data", resourceCulture);
            }
        }
        
        public static string library_submenu_repair {
            get {
                return ResourceManager.GetString("library_submenu_repair", resourceCulture);
            }
        }
        
        public static string library_submenu_review {
            get {
                return ResourceManager.GetString("library_submenu_review", resourceCulture);
            }
        }
        
        public static string library_submenu_showroom {
            get {
                return ResourceManager.GetString("library_submenu_showroom", resourceCulture);
            }
        }
        
        public static string library_submenu_uninstall {
            get {
                return ResourceManager.GetString("library_submenu_uninstall", resourceCulture);
            }
        }
        
        public static string library_submenu_uninstall_2 {
            get {
                return ResourceManager.GetString("library_submenu_uninstall_2", resourceCulture);
            }
        }
        
        public static string library_submenu_view_detail {
            get {
                return ResourceManager.GetString("library_submenu_view_detail", resourceCulture);
            }
        }
        
        public static string library_title_capital {
            get {
                return ResourceManager.GetString("library_title_capital", resourceCulture);
            }
        }
        
        public static string library_update_time {
            get {
                return ResourceManager.GetString("library_update_time", resourceCulture);
            }
        }
        
        public static string library_updates_available {
            get {
                return ResourceManager.GetString("library_updates_available", resourceCulture);
            }
        }
        
        public static string library_view_grid {
            get {
                return ResourceManager.GetString("library_view_grid", resourceCulture);
            }
        }
        
        public static string library_view_list {
            get {
                return ResourceManager.GetString("library_view_list", resourceCulture);
            }
        }
        
        public static string library_visit_tellemex {
            get {
                return ResourceManager.GetString("library_visit_tellemex", resourceCulture);
            }
        }
        
        public static string library_visit_tellemex_indinity {
            get {
                return ResourceManager.GetString("library_visit_tellemex_indinity", resourceCulture);
            }
        }
        
        public static string library_visit_tellemex_subscription {
            get {
                return ResourceManager.GetString("library_visit_tellemex_subscription", resourceCulture);
            }
        }
        
        public static string LocText_ST_Quit {
            get {
                return ResourceManager.GetString("LocText_ST_Quit", resourceCulture);
            }
        }
        
        public static string low_disk_space {
            get {
                return ResourceManager.GetString("low_disk_space", resourceCulture);
            }
        }
        
        public static string low_disk_space_capitalized {
            get {
                return ResourceManager.GetString("low_disk_space_capitalized", resourceCulture);
            }
        }
        
        public static string message_application_not_found_or_not_subscriber {
            get {
                return ResourceManager.GetString("message_application_not_found_or_not_subscriber", resourceCulture);
            }
        }
        
        public static string message_button_cancel {
            get {
                return ResourceManager.GetString("message_button_cancel", resourceCulture);
            }
        }
        
        public static string message_button_ok {
            get {
                return ResourceManager.GetString("message_button_ok", resourceCulture);
            }
        }
        
        public static string message_button_restart {
            get {
                return ResourceManager.GetString("message_button_restart", resourceCulture);
            }
        }
        
        public static string message_cannot_start_update_service {
            get {
                return ResourceManager.GetString("message_cannot_start_update_service", resourceCulture);
            }
        }
        
        public static string message_content_no_longer_available {
            get {
                return ResourceManager.GetString("message_content_no_longer_available", resourceCulture);
            }
        }
        
        public static string message_download_validation_error_folder_creation_failed {
            get {
                return ResourceManager.GetString("message_download_validation_error_folder_creation_failed", resourceCulture);
            }
        }
        
        public static string message_download_validation_error_path_contains_invalid_char {
            get {
                return ResourceManager.GetString("message_download_validation_error_path_contains_invalid_char", resourceCulture);
            }
        }
        
        public static string message_http_401_unauthorized {
            get {
                return ResourceManager.GetString("message_http_401_unauthorized", resourceCulture);
            }
        }
        
        public static string message_please_check_your_network_connection_and_try_again {
            get {
                return ResourceManager.GetString("message_please_check_your_network_connection_and_try_again", resourceCulture);
            }
        }
        
        public static string message_required_disk_space_for_content_annotation {
            get {
                return ResourceManager.GetString("message_required_disk_space_for_content_annotation", resourceCulture);
            }
        }
        
        public static string message_sign_in {
            get {
                return ResourceManager.GetString("message_sign_in", resourceCulture);
            }
        }
        
        public static string message_signed_in_success_on_browser {
            get {
                return ResourceManager.GetString("message_signed_in_success_on_browser", resourceCulture);
            }
        }
        
        public static string message_signed_out_success_on_browser {
            get {
                return ResourceManager.GetString("message_signed_out_success_on_browser", resourceCulture);
            }
        }
        
        public static string message_signing_in {
            get {
                return ResourceManager.GetString("message_signing_in", resourceCulture);
            }
        }
        
        public static string message_time_setting_incorrect_notice {
            get {
                return ResourceManager.GetString("message_time_setting_incorrect_notice", resourceCulture);
            }
        }
        
        public static string message_time_setting_incorrect_warning {
            get {
                return ResourceManager.GetString("message_time_setting_incorrect_warning", resourceCulture);
            }
        }
        
        public static string message_update_up_to_date {
            get {
                return ResourceManager.GetString("message_update_up_to_date", resourceCulture);
            }
        }
        
        public static string message_updater_is_busy {
            get {
                return ResourceManager.GetString("message_updater_is_busy", resourceCulture);
            }
        }
        
        public static string message_tellemex_desktop_and_tellemex_arcade_coexist_warning {
            get {
                return ResourceManager.GetString("message_tellemex_desktop_and_tellemex_arcade_coexist_warning", resourceCulture);
            }
        }
        
        public static string message_tellemex_software_update_available {
            get {
                return ResourceManager.GetString("message_tellemex_software_update_available", resourceCulture);
            }
        }
        
        public static string message_tellemex_software_update_up_to_date {
            get {
                return ResourceManager.GetString("message_tellemex_software_update_up_to_date", resourceCulture);
            }
        }
        
        public static string message_wait_for_initializing {
            get {
                return ResourceManager.GetString("message_wait_for_initializing", resourceCulture);
            }
        }
        
        public static string msg_3033929 {
            get {
                return ResourceManager.GetString("msg_3033929", resourceCulture);
            }
        }
        
        public static string msg_concurrent_warnning {
            get {
                return ResourceManager.GetString("msg_concurrent_warnning", resourceCulture);
            }
        }
        
        public static string msg_title {
            get {
                return ResourceManager.GetString("msg_title", resourceCulture);
            }
        }
        
        public static string msg_update_driver {
            get {
                return ResourceManager.GetString("msg_update_driver", resourceCulture);
            }
        }
        
        public static string network_error_message {
            get {
                return ResourceManager.GetString("network_error_message", resourceCulture);
            }
        }
        
        public static string network_error_retry {
            get {
                return ResourceManager.GetString("network_error_retry", resourceCulture);
            }
        }
        
        public static string network_error_try_again_message {
            get {
                return ResourceManager.GetString("network_error_try_again_message", resourceCulture);
            }
        }
        
        public static string oobe_dig_leave_tellemex_caption {
            get {
                return ResourceManager.GetString("oobe_dig_leave_tellemex_caption", resourceCulture);
            }
        }
        
        public static string oobe_dig_leave_tellemex_caption_capital {
            get {
                return ResourceManager.GetString("oobe_dig_leave_tellemex_caption_capital", resourceCulture);
            }
        }
        
        public static string oobe_dig_leave_tellemex_desc_line_1 {
            get {
                return ResourceManager.GetString("oobe_dig_leave_tellemex_desc_line_1", resourceCulture);
            }
        }
        
        public static string oobe_dig_leave_tellemex_desc_line_2 {
            get {
                return ResourceManager.GetString("oobe_dig_leave_tellemex_desc_line_2", resourceCulture);
            }
        }
        
        public static string oops_title {
            get {
                return ResourceManager.GetString("oops_title", resourceCulture);
            }
        }
        
        public static string or {
            get {
                return ResourceManager.GetString("or", resourceCulture);
            }
        }
        
        public static string order_history_capital {
            get {
                return ResourceManager.GetString("order_history_capital", resourceCulture);
            }
        }
        
        public static string password {
            get {
                return ResourceManager.GetString("password", resourceCulture);
            }
        }
        
        public static string payment_methods_capital {
            get {
                return ResourceManager.GetString("payment_methods_capital", resourceCulture);
            }
        }
        
        public static string preloaded_content_processing_message {
            get {
                return ResourceManager.GetString("preloaded_content_processing_message", resourceCulture);
            }
        }
        
        public static string preloading {
            get {
                return ResourceManager.GetString("preloading", resourceCulture);
            }
        }
        
        public static string preloading_completed {
            get {
                return ResourceManager.GetString("preloading_completed", resourceCulture);
            }
        }
        
        public static string preloading_completed_message {
            get {
                return ResourceManager.GetString("preloading_completed_message", resourceCulture);
            }
        }
        
        public static string prepare_preloaded_contents {
            get {
                return ResourceManager.GetString("prepare_preloaded_contents", resourceCulture);
            }
        }
        
        public static string profile_capital {
            get {
                return ResourceManager.GetString("profile_capital", resourceCulture);
            }
        }
        
        public static string promotion_btn_detail {
            get {
                return ResourceManager.GetString("promotion_btn_detail", resourceCulture);
            }
        }
        
        public static string promotion_dialog_title {
            get {
                return ResourceManager.GetString("promotion_dialog_title", resourceCulture);
            }
        }
        
        public static string redeem_capital {
            get {
                return ResourceManager.GetString("redeem_capital", resourceCulture);
            }
        }
        
        public static string redeem_content {
            get {
                return ResourceManager.GetString("redeem_content", resourceCulture);
            }
        }
        
        public static string redeem_content_2 {
            get {
                return ResourceManager.GetString("redeem_content_2", resourceCulture);
            }
        }
        
        public static string redeem_promotion_dialog_caption {
            get {
                return ResourceManager.GetString("redeem_promotion_dialog_caption", resourceCulture);
            }
        }
        
        public static string redeem_promotion_dialog_caption_capital {
            get {
                return ResourceManager.GetString("redeem_promotion_dialog_caption_capital", resourceCulture);
            }
        }
        
        public static string redeem_promotion_dialog_desc {
            get {
                return ResourceManager.GetString("redeem_promotion_dialog_desc", resourceCulture);
            }
        }
        
        public static string redeem_promotion_error_dialog_caption {
            get {
                return ResourceManager.GetString("redeem_promotion_error_dialog_caption", resourceCulture);
            }
        }
        
        public static string redeem_promotion_error_dialog_caption_capital {
            get {
                return ResourceManager.GetString("redeem_promotion_error_dialog_caption_capital", resourceCulture);
            }
        }
        
        public static string redeem_promotion_error_dialog_desc {
            get {
                return ResourceManager.GetString("redeem_promotion_error_dialog_desc", resourceCulture);
            }
        }
        
        public static string referral_capital {
            get {
                return ResourceManager.GetString("referral_capital", resourceCulture);
            }
        }
        
        public static string required_disk_space_for_content {
            get {
                return ResourceManager.GetString("required_disk_space_for_content", resourceCulture);
            }
        }
        
        public static string settings_about_base {
            get {
                return ResourceManager.GetString("settings_about_base", resourceCulture);
            }
        }
        
        public static string settings_about_box {
            get {
                return ResourceManager.GetString("settings_about_box", resourceCulture);
            }
        }
        
        public static string settings_about_button_change {
            get {
                return ResourceManager.GetString("settings_about_button_change", resourceCulture);
            }
        }
        
        public static string settings_about_button_check {
            get {
                return ResourceManager.GetString("settings_about_button_check", resourceCulture);
            }
        }
        
        public static string settings_about_button_choose {
            get {
                return ResourceManager.GetString("settings_about_button_choose", resourceCulture);
            }
        }
        
        public static string settings_about_button_releasenotes {
            get {
                return ResourceManager.GetString("settings_about_button_releasenotes", resourceCulture);
            }
        }
        
        public static string settings_about_button_update {
            get {
                return ResourceManager.GetString("settings_about_button_update", resourceCulture);
            }
        }
        
        public static string settings_about_button_view {
            get {
                return ResourceManager.GetString("settings_about_button_view", resourceCulture);
            }
        }
        
        public static string settings_about_controllers {
            get {
                return ResourceManager.GetString("settings_about_controllers", resourceCulture);
            }
        }
        
        public static string settings_about_dashboard {
            get {
                return ResourceManager.GetString("settings_about_dashboard", resourceCulture);
            }
        }
        
        public static string settings_about_firmware {
            get {
                return ResourceManager.GetString("settings_about_firmware", resourceCulture);
            }
        }
        
        public static string settings_about_headset {
            get {
                return ResourceManager.GetString("settings_about_headset", resourceCulture);
            }
        }
        
        public static string settings_about_label_error {
            get {
                return ResourceManager.GetString("settings_about_label_error", resourceCulture);
            }
        }
        
        public static string settings_about_label_last_check {
            get {
                return ResourceManager.GetString("settings_about_label_last_check", resourceCulture);
            }
        }
        
        public static string settings_about_label_last_check_warring {
            get {
                return ResourceManager.GetString("settings_about_label_last_check_warring", resourceCulture);
            }
        }
        
        public static string settings_about_label_updates {
            get {
                return ResourceManager.GetString("settings_about_label_updates", resourceCulture);
            }
        }
        
        public static string settings_about_legal {
            get {
                return ResourceManager.GetString("settings_about_legal", resourceCulture);
            }
        }
        
        public static string settings_about_privacy {
            get {
                return ResourceManager.GetString("settings_about_privacy", resourceCulture);
            }
        }
        
        public static string settings_about_software {
            get {
                return ResourceManager.GetString("settings_about_software", resourceCulture);
            }
        }
        
        public static string settings_about_tc {
            get {
                return ResourceManager.GetString("settings_about_tc", resourceCulture);
            }
        }
        
        public static string settings_about_version {
            get {
                return ResourceManager.GetString("settings_about_version", resourceCulture);
            }
        }
        
        public static string settings_about_version_desc {
            get {
                return ResourceManager.GetString("settings_about_version_desc", resourceCulture);
            }
        }
        
        public static string settings_auto_download_tellemex_desktop_update {
            get {
                return ResourceManager.GetString("settings_auto_download_tellemex_desktop_update", resourceCulture);
            }
        }
        
        public static string settings_auto_download_tellemex_desktop_update_desc {
            get {
                return ResourceManager.GetString("settings_auto_download_tellemex_desktop_update_desc", resourceCulture);
            }
        }
        
        public static string settings_auto_download_tellemex_software_update {
            get {
                return ResourceManager.GetString("settings_auto_download_tellemex_software_update", resourceCulture);
            }
        }
        
        public static string settings_auto_download_tellemex_software_update_desc {
            get {
                return ResourceManager.GetString("settings_auto_download_tellemex_software_update_desc", resourceCulture);
            }
        }
        
        public static string settings_capital {
            get {
                return ResourceManager.GetString("settings_capital", resourceCulture);
            }
        }
        
        public static string settings_device_setup_button {
            get {
                return ResourceManager.GetString("settings_device_setup_button", resourceCulture);
            }
        }
        
        public static string settings_device_setup_button_capital {
            get {
                return ResourceManager.GetString("settings_device_setup_button_capital", resourceCulture);
            }
        }
        
        public static string settings_device_setup_desc {
            get {
                return ResourceManager.GetString("settings_device_setup_desc", resourceCulture);
            }
        }
        
        public static string settings_device_setup_title {
            get {
                return ResourceManager.GetString("settings_device_setup_title", resourceCulture);
            }
        }
        
        public static string settings_general_application {
            get {
                return ResourceManager.GetString("settings_general_application", resourceCulture);
            }
        }
        
        public static string settings_general_auto {
            get {
                return ResourceManager.GetString("settings_general_auto", resourceCulture);
            }
        }
        
        public static string settings_general_auto_desc {
            get {
                return ResourceManager.GetString("settings_general_auto_desc", resourceCulture);
            }
        }
        
        public static string settings_general_button_disconnect_phone {
            get {
                return ResourceManager.GetString("settings_general_button_disconnect_phone", resourceCulture);
            }
        }
        
        public static string settings_general_button_pair_phone {
            get {
                return ResourceManager.GetString("settings_general_button_pair_phone", resourceCulture);
            }
        }
        
        public static string settings_general_button_reconnect_phone {
            get {
                return ResourceManager.GetString("settings_general_button_reconnect_phone", resourceCulture);
            }
        }
        
        public static string settings_general_button_unpair_phone {
            get {
                return ResourceManager.GetString("settings_general_button_unpair_phone", resourceCulture);
            }
        }
        
        public static string settings_general_downloads {
            get {
                return ResourceManager.GetString("settings_general_downloads", resourceCulture);
            }
        }
        
        public static string settings_general_downloads_desc {
            get {
                return ResourceManager.GetString("settings_general_downloads_desc", resourceCulture);
            }
        }
        
        public static string settings_general_InstallFolderNotWritableException_message {
            get {
                return ResourceManager.GetString("settings_general_InstallFolderNotWritableException_message", resourceCulture);
            }
        }
        
        public static string settings_general_InstallFolderNotWritableException_title {
            get {
                return ResourceManager.GetString("settings_general_InstallFolderNotWritableException_title", resourceCulture);
            }
        }
        
        public static string settings_general_interface {
            get {
                return ResourceManager.GetString("settings_general_interface", resourceCulture);
            }
        }
        
        public static string settings_general_InvalidDriveTypeException_message {
            get {
                return ResourceManager.GetString("settings_general_InvalidDriveTypeException_message", resourceCulture);
            }
        }
        
        public static string settings_general_InvalidDriveTypeException_title {
            get {
                return ResourceManager.GetString("settings_general_InvalidDriveTypeException_title", resourceCulture);
            }
        }
        
        public static string settings_general_InvalidFilesystemException_message {
            get {
                return ResourceManager.GetString("settings_general_InvalidFilesystemException_message", resourceCulture);
            }
        }
        
        public static string settings_general_InvalidFilesystemException_title {
            get {
                return ResourceManager.GetString("settings_general_InvalidFilesystemException_title", resourceCulture);
            }
        }
        
        public static string settings_general_language {
            get {
                return ResourceManager.GetString("settings_general_language", resourceCulture);
            }
        }
        
        public static string settings_general_language_desc {
            get {
                return ResourceManager.GetString("settings_general_language_desc", resourceCulture);
            }
        }
        
        public static string settings_general_language_message {
            get {
                return ResourceManager.GetString("settings_general_language_message", resourceCulture);
            }
        }
        
        public static string settings_general_launch {
            get {
                return ResourceManager.GetString("settings_general_launch", resourceCulture);
            }
        }
        
        public static string settings_general_launch_desc {
            get {
                return ResourceManager.GetString("settings_general_launch_desc", resourceCulture);
            }
        }
        
        public static string settings_general_location {
            get {
                return ResourceManager.GetString("settings_general_location", resourceCulture);
            }
        }
        
        public static string settings_general_location_desc {
            get {
                return ResourceManager.GetString("settings_general_location_desc", resourceCulture);
            }
        }
        
        public static string settings_general_minimize {
            get {
                return ResourceManager.GetString("settings_general_minimize", resourceCulture);
            }
        }
        
        public static string settings_general_minimize_desc {
            get {
                return ResourceManager.GetString("settings_general_minimize_desc", resourceCulture);
            }
        }
        
        public static string settings_general_phone {
            get {
                return ResourceManager.GetString("settings_general_phone", resourceCulture);
            }
        }
        
        public static string settings_general_phone_connect_fail_desc {
            get {
                return ResourceManager.GetString("settings_general_phone_connect_fail_desc", resourceCulture);
            }
        }
        
        public static string settings_general_phone_connecting_desc {
            get {
                return ResourceManager.GetString("settings_general_phone_connecting_desc", resourceCulture);
            }
        }
        
        public static string settings_general_phone_desc {
            get {
                return ResourceManager.GetString("settings_general_phone_desc", resourceCulture);
            }
        }
        
        public static string settings_general_phone_device {
            get {
                return ResourceManager.GetString("settings_general_phone_device", resourceCulture);
            }
        }
        
        public static string settings_general_phone_disconnecting_desc {
            get {
                return ResourceManager.GetString("settings_general_phone_disconnecting_desc", resourceCulture);
            }
        }
        
        public static string settings_general_phone_troubleshoot {
            get {
                return ResourceManager.GetString("settings_general_phone_troubleshoot", resourceCulture);
            }
        }
        
        public static string settings_general_systemtray {
            get {
                return ResourceManager.GetString("settings_general_systemtray", resourceCulture);
            }
        }
        
        public static string settings_general_systemtray_desc {
            get {
                return ResourceManager.GetString("settings_general_systemtray_desc", resourceCulture);
            }
        }
        
        public static string settings_general_update_button {
            get {
                return ResourceManager.GetString("settings_general_update_button", resourceCulture);
            }
        }
        
        public static string settings_hardware_base {
            get {
                return ResourceManager.GetString("settings_hardware_base", resourceCulture);
            }
        }
        
        public static string settings_hardware_base_standby {
            get {
                return ResourceManager.GetString("settings_hardware_base_standby", resourceCulture);
            }
        }
        
        public static string settings_hardware_base_standby_desc {
            get {
                return ResourceManager.GetString("settings_hardware_base_standby_desc", resourceCulture);
            }
        }
        
        public static string settings_hardware_base_standby_option1 {
            get {
                return ResourceManager.GetString("settings_hardware_base_standby_option1", resourceCulture);
            }
        }
        
        public static string settings_hardware_base_standby_option2 {
            get {
                return ResourceManager.GetString("settings_hardware_base_standby_option2", resourceCulture);
            }
        }
        
        public static string settings_hardware_base_standby_option3 {
            get {
                return ResourceManager.GetString("settings_hardware_base_standby_option3", resourceCulture);
            }
        }
        
        public static string settings_hardware_base_standby_option4 {
            get {
                return ResourceManager.GetString("settings_hardware_base_standby_option4", resourceCulture);
            }
        }
        
        public static string settings_hardware_base_standby_option5 {
            get {
                return ResourceManager.GetString("settings_hardware_base_standby_option5", resourceCulture);
            }
        }
        
        public static string settings_hardware_button_option1 {
            get {
                return ResourceManager.GetString("settings_hardware_button_option1", resourceCulture);
            }
        }
        
        public static string settings_hardware_button_option2 {
            get {
                return ResourceManager.GetString("settings_hardware_button_option2", resourceCulture);
            }
        }
        
        public static string settings_hardware_button_option3 {
            get {
                return ResourceManager.GetString("settings_hardware_button_option3", resourceCulture);
            }
        }
        
        public static string settings_hardware_headset {
            get {
                return ResourceManager.GetString("settings_hardware_headset", resourceCulture);
            }
        }
        
        public static string settings_hardware_headset_long {
            get {
                return ResourceManager.GetString("settings_hardware_headset_long", resourceCulture);
            }
        }
        
        public static string settings_hardware_headset_long_desc {
            get {
                return ResourceManager.GetString("settings_hardware_headset_long_desc", resourceCulture);
            }
        }
        
        public static string settings_hardware_headset_short {
            get {
                return ResourceManager.GetString("settings_hardware_headset_short", resourceCulture);
            }
        }
        
        public static string settings_hardware_headset_short_desc {
            get {
                return ResourceManager.GetString("settings_hardware_headset_short_desc", resourceCulture);
            }
        }
        
        public static string settings_hardware_standby {
            get {
                return ResourceManager.GetString("settings_hardware_standby", resourceCulture);
            }
        }
        
        public static string settings_hardware_standby_desc {
            get {
                return ResourceManager.GetString("settings_hardware_standby_desc", resourceCulture);
            }
        }
        
        public static string settings_hardware_standby_option1 {
            get {
                return ResourceManager.GetString("settings_hardware_standby_option1", resourceCulture);
            }
        }
        
        public static string settings_hardware_standby_option2 {
            get {
                return ResourceManager.GetString("settings_hardware_standby_option2", resourceCulture);
            }
        }
        
        public static string settings_hardware_standby_option3 {
            get {
                return ResourceManager.GetString("settings_hardware_standby_option3", resourceCulture);
            }
        }
        
        public static string settings_hardware_standby_option4 {
            get {
                return ResourceManager.GetString("settings_hardware_standby_option4", resourceCulture);
            }
        }
        
        public static string settings_hardware_standby_option5 {
            get {
                return ResourceManager.GetString("settings_hardware_standby_option5", resourceCulture);
            }
        }
        
        public static string settings_help_button_faq {
            get {
                return ResourceManager.GetString("settings_help_button_faq", resourceCulture);
            }
        }
        
        public static string settings_help_button_report_issue {
            get {
                return ResourceManager.GetString("settings_help_button_report_issue", resourceCulture);
            }
        }
        
        public static string settings_streaming {
            get {
                return ResourceManager.GetString("settings_streaming", resourceCulture);
            }
        }
        
        public static string settings_streaming_btn {
            get {
                return ResourceManager.GetString("settings_streaming_btn", resourceCulture);
            }
        }
        
        public static string settings_streaming_desc {
            get {
                return ResourceManager.GetString("settings_streaming_desc", resourceCulture);
            }
        }
        
        public static string settings_subject_about {
            get {
                return ResourceManager.GetString("settings_subject_about", resourceCulture);
            }
        }
        
        public static string settings_subject_bluetooth {
            get {
                return ResourceManager.GetString("settings_subject_bluetooth", resourceCulture);
            }
        }
        
        public static string settings_subject_general {
            get {
                return ResourceManager.GetString("settings_subject_general", resourceCulture);
            }
        }
        
        public static string settings_subject_hardware {
            get {
                return ResourceManager.GetString("settings_subject_hardware", resourceCulture);
            }
        }
        
        public static string settings_subject_help {
            get {
                return ResourceManager.GetString("settings_subject_help", resourceCulture);
            }
        }
        
        public static string settings_subject_phone {
            get {
                return ResourceManager.GetString("settings_subject_phone", resourceCulture);
            }
        }
        
        public static string settings_whats_new {
            get {
                return ResourceManager.GetString("settings_whats_new", resourceCulture);
            }
        }
        
        public static string shoppingcart_checkout {
            get {
                return ResourceManager.GetString("shoppingcart_checkout", resourceCulture);
            }
        }
        
        public static string shoppingcart_empty_msg {
            get {
                return ResourceManager.GetString("shoppingcart_empty_msg", resourceCulture);
            }
        }
        
        public static string shoppingcart_order_total {
            get {
                return ResourceManager.GetString("shoppingcart_order_total", resourceCulture);
            }
        }
        
        public static string shoppingcart_vat_warning {
            get {
                return ResourceManager.GetString("shoppingcart_vat_warning", resourceCulture);
            }
        }
        
        public static string sign_in_capital {
            get {
                return ResourceManager.GetString("sign_in_capital", resourceCulture);
            }
        }
        
        public static string sign_in_error_caption {
            get {
                return ResourceManager.GetString("sign_in_error_caption", resourceCulture);
            }
        }
        
        public static string sign_in_error_message {
            get {
                return ResourceManager.GetString("sign_in_error_message", resourceCulture);
            }
        }
        
        public static string sign_in_later_caption {
            get {
                return ResourceManager.GetString("sign_in_later_caption", resourceCulture);
            }
        }
        
        public static string sign_in_later_warning {
            get {
                return ResourceManager.GetString("sign_in_later_warning", resourceCulture);
            }
        }
        
        public static string sign_in_using_a_different_method {
            get {
                return ResourceManager.GetString("sign_in_using_a_different_method", resourceCulture);
            }
        }
        
        public static string sign_in_with_sytem_browser {
            get {
                return ResourceManager.GetString("sign_in_with_sytem_browser", resourceCulture);
            }
        }
        
        public static string signout_capital {
            get {
                return ResourceManager.GetString("signout_capital", resourceCulture);
            }
        }
        
        public static string skip_and_go_to_tellemex {
            get {
                return ResourceManager.GetString("skip_and_go_to_tellemex", resourceCulture);
            }
        }
        
        public static string ssl_certificate_error_message {
            get {
                return ResourceManager.GetString("ssl_certificate_error_message", resourceCulture);
            }
        }
        
        public static string startup_warning_dialog_message {
            get {
                return ResourceManager.GetString("startup_warning_dialog_message", resourceCulture);
            }
        }
        
        public static string startup_warning_dialog_view_more {
            get {
                return ResourceManager.GetString("startup_warning_dialog_view_more", resourceCulture);
            }
        }
        
        public static string startup_warning_message_files_permission {
            get {
                return ResourceManager.GetString("startup_warning_message_files_permission", resourceCulture);
            }
        }
        
        public static string startup_warning_message_files_permission_2 {
            get {
                return ResourceManager.GetString("startup_warning_message_files_permission_2", resourceCulture);
            }
        }
        
        public static string startup_warning_title_files_permission {
            get {
                return ResourceManager.GetString("startup_warning_title_files_permission", resourceCulture);
            }
        }
        
        public static string startup_warning_title_files_permission_2 {
            get {
                return ResourceManager.GetString("startup_warning_title_files_permission_2", resourceCulture);
            }
        }
        
        public static string store_app_concurrent_user_session_warnning_msg {
            get {
                return ResourceManager.GetString("store_app_concurrent_user_session_warnning_msg", resourceCulture);
            }
        }
        
        public static string store_toolbar_back {
            get {
                return ResourceManager.GetString("store_toolbar_back", resourceCulture);
            }
        }
        
        public static string store_toolbar_forward {
            get {
                return ResourceManager.GetString("store_toolbar_forward", resourceCulture);
            }
        }
        
        public static string store_toolbar_home {
            get {
                return ResourceManager.GetString("store_toolbar_home", resourceCulture);
            }
        }
        
        public static string store_toolbar_refresh {
            get {
                return ResourceManager.GetString("store_toolbar_refresh", resourceCulture);
            }
        }
        
        public static string streaming_dig_btn_capital_cancel {
            get {
                return ResourceManager.GetString("streaming_dig_btn_capital_cancel", resourceCulture);
            }
        }
        
        public static string streaming_dig_btn_capital_faq {
            get {
                return ResourceManager.GetString("streaming_dig_btn_capital_faq", resourceCulture);
            }
        }
        
        public static string streaming_dig_check_body_no_permission_firewall {
            get {
                return ResourceManager.GetString("streaming_dig_check_body_no_permission_firewall", resourceCulture);
            }
        }
        
        public static string streaming_dig_check_body_no_permission_folder {
            get {
                return ResourceManager.GetString("streaming_dig_check_body_no_permission_folder", resourceCulture);
            }
        }
        
        public static string streaming_dig_check_body_not_ready {
            get {
                return ResourceManager.GetString("streaming_dig_check_body_not_ready", resourceCulture);
            }
        }
        
        public static string streaming_dig_check_body_ready {
            get {
                return ResourceManager.GetString("streaming_dig_check_body_ready", resourceCulture);
            }
        }
        
        public static string streaming_dig_check_btn_capital_change_folder {
            get {
                return ResourceManager.GetString("streaming_dig_check_btn_capital_change_folder", resourceCulture);
            }
        }
        
        public static string streaming_dig_check_title_no_permission_firewall {
            get {
                return ResourceManager.GetString("streaming_dig_check_title_no_permission_firewall", resourceCulture);
            }
        }
        
        public static string streaming_dig_check_title_no_permission_folder {
            get {
                return ResourceManager.GetString("streaming_dig_check_title_no_permission_folder", resourceCulture);
            }
        }
        
        public static string streaming_dig_check_title_not_ready {
            get {
                return ResourceManager.GetString("streaming_dig_check_title_not_ready", resourceCulture);
            }
        }
        
        public static string streaming_dig_exit_body {
            get {
                return ResourceManager.GetString("streaming_dig_exit_body", resourceCulture);
            }
        }
        
        public static string streaming_dig_exit_btn_capital {
            get {
                return ResourceManager.GetString("streaming_dig_exit_btn_capital", resourceCulture);
            }
        }
        
        public static string streaming_dig_exit_title {
            get {
                return ResourceManager.GetString("streaming_dig_exit_title", resourceCulture);
            }
        }
        
        public static string streaming_dig_launch_body {
            get {
                return ResourceManager.GetString("streaming_dig_launch_body", resourceCulture);
            }
        }
        
        public static string streaming_dig_launch_btn_capital {
            get {
                return ResourceManager.GetString("streaming_dig_launch_btn_capital", resourceCulture);
            }
        }
        
        public static string streaming_dig_launch_title {
            get {
                return ResourceManager.GetString("streaming_dig_launch_title", resourceCulture);
            }
        }
        
        public static string streaming_dig_signout_body {
            get {
                return ResourceManager.GetString("streaming_dig_signout_body", resourceCulture);
            }
        }
        
        public static string streaming_dig_signout_btn_capital {
            get {
                return ResourceManager.GetString("streaming_dig_signout_btn_capital", resourceCulture);
            }
        }
        
        public static string streaming_dig_signout_title {
            get {
                return ResourceManager.GetString("streaming_dig_signout_title", resourceCulture);
            }
        }
        
        public static string tabbar_account_settings {
            get {
                return ResourceManager.GetString("tabbar_account_settings", resourceCulture);
            }
        }
        
        public static string tabbar_bookmarks {
            get {
                return ResourceManager.GetString("tabbar_bookmarks", resourceCulture);
            }
        }
        
        public static string tabbar_dashboard {
            get {
                return ResourceManager.GetString("tabbar_dashboard", resourceCulture);
            }
        }
        
        public static string tabbar_braribex {
            get {
                return ResourceManager.GetString("tabbar_braribex", resourceCulture);
            }
        }
        
        public static string tabbar_library {
            get {
                return ResourceManager.GetString("tabbar_library", resourceCulture);
            }
        }
        
        public static string tabbar_order_history {
            get {
                return ResourceManager.GetString("tabbar_order_history", resourceCulture);
            }
        }
        
        public static string tabbar_payment_methods {
            get {
                return ResourceManager.GetString("tabbar_payment_methods", resourceCulture);
            }
        }
        
        public static string tabbar_profile_settings {
            get {
                return ResourceManager.GetString("tabbar_profile_settings", resourceCulture);
            }
        }
        
        public static string tabbar_referral {
            get {
                return ResourceManager.GetString("tabbar_referral", resourceCulture);
            }
        }
        
        public static string tabbar_settings {
            get {
                return ResourceManager.GetString("tabbar_settings", resourceCulture);
            }
        }
        
        public static string tabbar_signin {
            get {
                return ResourceManager.GetString("tabbar_signin", resourceCulture);
            }
        }
        
        public static string tabbar_signout {
            get {
                return ResourceManager.GetString("tabbar_signout", resourceCulture);
            }
        }
        
        public static string tabbar_store {
            get {
                return ResourceManager.GetString("tabbar_store", resourceCulture);
            }
        }
        
        public static string tabbar_subscription {
            get {
                return ResourceManager.GetString("tabbar_subscription", resourceCulture);
            }
        }
        
        public static string tabbar_vive {
            get {
                return ResourceManager.GetString("tabbar_vive", resourceCulture);
            }
        }
        
        public static string tabbar_wallet {
            get {
                return ResourceManager.GetString("tabbar_wallet", resourceCulture);
            }
        }
        
        public static string temp_dialog_msg {
            get {
                return ResourceManager.GetString("temp_dialog_msg", resourceCulture);
            }
        }
        
        public static string title_authentication_required {
            get {
                return ResourceManager.GetString("title_authentication_required", resourceCulture);
            }
        }
        
        public static string title_invalid_download_path_error {
            get {
                return ResourceManager.GetString("title_invalid_download_path_error", resourceCulture);
            }
        }
        
        public static string title_request_sign_in_to_braribex_account {
            get {
                return ResourceManager.GetString("title_request_sign_in_to_braribex_account", resourceCulture);
            }
        }
        
        public static string title_request_sign_in_with_braribex_account {
            get {
                return ResourceManager.GetString("title_request_sign_in_with_braribex_account", resourceCulture);
            }
        }
        
        public static string unexpected_error_caption {
            get {
                return ResourceManager.GetString("unexpected_error_caption", resourceCulture);
            }
        }
        
        public static string unexpected_error_message {
            get {
                return ResourceManager.GetString("unexpected_error_message", resourceCulture);
            }
        }
        
        public static string update_date_and_time {
            get {
                return ResourceManager.GetString("update_date_and_time", resourceCulture);
            }
        }
        
        public static string update_dialog_button_later {
            get {
                return ResourceManager.GetString("update_dialog_button_later", resourceCulture);
            }
        }
        
        public static string update_dialog_link_detail {
            get {
                return ResourceManager.GetString("update_dialog_link_detail", resourceCulture);
            }
        }
        
        public static string update_dialog_msg_title {
            get {
                return ResourceManager.GetString("update_dialog_msg_title", resourceCulture);
            }
        }
        
        public static string user_name {
            get {
                return ResourceManager.GetString("user_name", resourceCulture);
            }
        }
        
        public static string videos_capital {
            get {
                return ResourceManager.GetString("videos_capital", resourceCulture);
            }
        }
        
        public static string vivediag_btn_autocheck {
            get {
                return ResourceManager.GetString("vivediag_btn_autocheck", resourceCulture);
            }
        }
        
        public static string vivediag_btn_confirm {
            get {
                return ResourceManager.GetString("vivediag_btn_confirm", resourceCulture);
            }
        }
        
        public static string vivediag_btn_download {
            get {
                return ResourceManager.GetString("vivediag_btn_download", resourceCulture);
            }
        }
        
        public static string vivediag_btn_recheck {
            get {
                return ResourceManager.GetString("vivediag_btn_recheck", resourceCulture);
            }
        }
        
        public static string vivediag_btn_report_issue {
            get {
                return ResourceManager.GetString("vivediag_btn_report_issue", resourceCulture);
            }
        }
        
        public static string vivediag_btn_signin {
            get {
                return ResourceManager.GetString("vivediag_btn_signin", resourceCulture);
            }
        }
        
        public static string vivediag_btn_skip {
            get {
                return ResourceManager.GetString("vivediag_btn_skip", resourceCulture);
            }
        }
        
        public static string vivediag_btn_technical_support {
            get {
                return ResourceManager.GetString("vivediag_btn_technical_support", resourceCulture);
            }
        }
        
        public static string vivediag_category_content {
            get {
                return ResourceManager.GetString("vivediag_category_content", resourceCulture);
            }
        }
        
        public static string vivediag_category_content_blackscreen {
            get {
                return ResourceManager.GetString("vivediag_category_content_blackscreen", resourceCulture);
            }
        }
        
        public static string vivediag_category_content_crash {
            get {
                return ResourceManager.GetString("vivediag_category_content_crash", resourceCulture);
            }
        }
        
        public static string vivediag_category_content_launch_failed {
            get {
                return ResourceManager.GetString("vivediag_category_content_launch_failed", resourceCulture);
            }
        }
        
        public static string vivediag_category_content_no_pic_in_helmet {
            get {
                return ResourceManager.GetString("vivediag_category_content_no_pic_in_helmet", resourceCulture);
            }
        }
        
        public static string vivediag_category_content_other {
            get {
                return ResourceManager.GetString("vivediag_category_content_other", resourceCulture);
            }
        }
        
        public static string vivediag_category_content_quality {
            get {
                return ResourceManager.GetString("vivediag_category_content_quality", resourceCulture);
            }
        }
        
        public static string vivediag_category_download {
            get {
                return ResourceManager.GetString("vivediag_category_download", resourceCulture);
            }
        }
        
        public static string vivediag_category_download_fail {
            get {
                return ResourceManager.GetString("vivediag_category_download_fail", resourceCulture);
            }
        }
        
        public static string vivediag_category_download_slow {
            get {
                return ResourceManager.GetString("vivediag_category_download_slow", resourceCulture);
            }
        }
        
        public static string vivediag_category_hardware {
            get {
                return ResourceManager.GetString("vivediag_category_hardware", resourceCulture);
            }
        }
        
        public static string vivediag_category_hardware_basestation_abnormal {
            get {
                return ResourceManager.GetString("vivediag_category_hardware_basestation_abnormal", resourceCulture);
            }
        }
        
        public static string vivediag_category_hardware_controller_abnormal {
            get {
                return ResourceManager.GetString("vivediag_category_hardware_controller_abnormal", resourceCulture);
            }
        }
        
        public static string vivediag_category_hardware_helmet_abnormal {
            get {
                return ResourceManager.GetString("vivediag_category_hardware_helmet_abnormal", resourceCulture);
            }
        }
        
        public static string vivediag_category_hardware_steamvr_error_code {
            get {
                return ResourceManager.GetString("vivediag_category_hardware_steamvr_error_code", resourceCulture);
            }
        }
        
        public static string vivediag_category_tellemex {
            get {
                return ResourceManager.GetString("vivediag_category_tellemex", resourceCulture);
            }
        }
        
        public static string vivediag_category_tellemex_cant_find_content {
            get {
                return ResourceManager.GetString("vivediag_category_tellemex_cant_find_content", resourceCulture);
            }
        }
        
        public static string vivediag_category_tellemex_cant_install {
            get {
                return ResourceManager.GetString("vivediag_category_tellemex_cant_install", resourceCulture);
            }
        }
        
        public static string vivediag_category_tellemex_login_failed {
            get {
                return ResourceManager.GetString("vivediag_category_tellemex_login_failed", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_antivirus_fail {
            get {
                return ResourceManager.GetString("vivediag_checkitem_antivirus_fail", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_antivirus_start {
            get {
                return ResourceManager.GetString("vivediag_checkitem_antivirus_start", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_appinfo_fail {
            get {
                return ResourceManager.GetString("vivediag_checkitem_appinfo_fail", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_appinfo_start {
            get {
                return ResourceManager.GetString("vivediag_checkitem_appinfo_start", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_cdn_fail {
            get {
                return ResourceManager.GetString("vivediag_checkitem_cdn_fail", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_cdn_start {
            get {
                return ResourceManager.GetString("vivediag_checkitem_cdn_start", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_dns_fail {
            get {
                return ResourceManager.GetString("vivediag_checkitem_dns_fail", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_dns_start {
            get {
                return ResourceManager.GetString("vivediag_checkitem_dns_start", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_download_speed_fail {
            get {
                return ResourceManager.GetString("vivediag_checkitem_download_speed_fail", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_download_speed_start {
            get {
                return ResourceManager.GetString("vivediag_checkitem_download_speed_start", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_firewall_fail {
            get {
                return ResourceManager.GetString("vivediag_checkitem_firewall_fail", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_firewall_start {
            get {
                return ResourceManager.GetString("vivediag_checkitem_firewall_start", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_internet_fail {
            get {
                return ResourceManager.GetString("vivediag_checkitem_internet_fail", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_internet_start {
            get {
                return ResourceManager.GetString("vivediag_checkitem_internet_start", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_traceroute_fail {
            get {
                return ResourceManager.GetString("vivediag_checkitem_traceroute_fail", resourceCulture);
            }
        }
        
        public static string vivediag_checkitem_traceroute_start {
            get {
                return ResourceManager.GetString("vivediag_checkitem_traceroute_start", resourceCulture);
            }
        }
        
        public static string vivediag_home {
            get {
                return ResourceManager.GetString("vivediag_home", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_autocheck_finish {
            get {
                return ResourceManager.GetString("vivediag_issuepage_autocheck_finish", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_content_info {
            get {
                return ResourceManager.GetString("vivediag_issuepage_content_info", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_content_info_files {
            get {
                return ResourceManager.GetString("vivediag_issuepage_content_info_files", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_content_info_size {
            get {
                return ResourceManager.GetString("vivediag_issuepage_content_info_size", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_content_info_status {
            get {
                return ResourceManager.GetString("vivediag_issuepage_content_info_status", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_download_finish {
            get {
                return ResourceManager.GetString("vivediag_issuepage_download_finish", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_download_start {
            get {
                return ResourceManager.GetString("vivediag_issuepage_download_start", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_antivirus {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_antivirus", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_check_helmet_resolution {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_check_helmet_resolution", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_check_support_url {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_check_support_url", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_close_bt_ftp {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_close_bt_ftp", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_diskspace {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_diskspace", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_force_close_button {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_force_close_button", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_force_close_contexthelper {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_force_close_contexthelper", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_graphic_card_connection {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_graphic_card_connection", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_hardware_connection {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_hardware_connection", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_install_vive {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_install_vive", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_internet {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_internet", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_login_htcaccount {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_login_htcaccount", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_login_url {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_login_url", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_network {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_network", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_steamvr {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_steamvr", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_switch_wifi {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_switch_wifi", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_initial_msg_vpn {
            get {
                return ResourceManager.GetString("vivediag_issuepage_initial_msg_vpn", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_loading_contents {
            get {
                return ResourceManager.GetString("vivediag_issuepage_loading_contents", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_report_issue_title {
            get {
                return ResourceManager.GetString("vivediag_issuepage_report_issue_title", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_select_content {
            get {
                return ResourceManager.GetString("vivediag_issuepage_select_content", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_status_incompleted {
            get {
                return ResourceManager.GetString("vivediag_issuepage_status_incompleted", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_status_installed {
            get {
                return ResourceManager.GetString("vivediag_issuepage_status_installed", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_status_size_error {
            get {
                return ResourceManager.GetString("vivediag_issuepage_status_size_error", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_support_url_title {
            get {
                return ResourceManager.GetString("vivediag_issuepage_support_url_title", resourceCulture);
            }
        }
        
        public static string vivediag_issuepage_title {
            get {
                return ResourceManager.GetString("vivediag_issuepage_title", resourceCulture);
            }
        }
        
        public static string vivediag_mainpage_title {
            get {
                return ResourceManager.GetString("vivediag_mainpage_title", resourceCulture);
            }
        }
        
        public static string vivediag_msg_caption {
            get {
                return ResourceManager.GetString("vivediag_msg_caption", resourceCulture);
            }
        }
        
        public static string vivediag_msg_enter_email {
            get {
                return ResourceManager.GetString("vivediag_msg_enter_email", resourceCulture);
            }
        }
        
        public static string vivediag_msg_enter_name {
            get {
                return ResourceManager.GetString("vivediag_msg_enter_name", resourceCulture);
            }
        }
        
        public static string vivediag_msg_enter_question {
            get {
                return ResourceManager.GetString("vivediag_msg_enter_question", resourceCulture);
            }
        }
        
        public static string vivediag_msg_select_DeivceModel {
            get {
                return ResourceManager.GetString("vivediag_msg_select_DeivceModel", resourceCulture);
            }
        }
        
        public static string vivediag_msg_select_Location {
            get {
                return ResourceManager.GetString("vivediag_msg_select_Location", resourceCulture);
            }
        }
        
        public static string vivediag_notifyusercommunity_title {
            get {
                return ResourceManager.GetString("vivediag_notifyusercommunity_title", resourceCulture);
            }
        }
        
        public static string vivediag_notloginpage_subtitle {
            get {
                return ResourceManager.GetString("vivediag_notloginpage_subtitle", resourceCulture);
            }
        }
        
        public static string vivediag_notloginpage_title {
            get {
                return ResourceManager.GetString("vivediag_notloginpage_title", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_content {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_content", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_DeviceModel {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_DeviceModel", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_DeviceModel_Placeholder {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_DeviceModel_Placeholder", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_email {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_email", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_ExistingTicket {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_ExistingTicket", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_IssueSummary {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_IssueSummary", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_Location {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_Location", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_Location_Placeholder {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_Location_Placeholder", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_Name {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_Name", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_PrivacyNotice {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_PrivacyNotice", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_PrivacyNotice_Description {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_PrivacyNotice_Description", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_PrivacyPolicy {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_PrivacyPolicy", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_PrivacyPolicy_Link {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_PrivacyPolicy_Link", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_task {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_task", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_title {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_title", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_upload_fail {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_upload_fail", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_upload_msg1 {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_upload_msg1", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_upload_msg2 {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_upload_msg2", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_upload_msg3 {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_upload_msg3", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_upload_pass {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_upload_pass", resourceCulture);
            }
        }
        
        public static string vivediag_reportbugpage_uploading_title {
            get {
                return ResourceManager.GetString("vivediag_reportbugpage_uploading_title", resourceCulture);
            }
        }
        
        public static string vivediag_title {
            get {
                return ResourceManager.GetString("vivediag_title", resourceCulture);
            }
        }
        
        public static string vivediag_update_fail_while_eol {
            get {
                return ResourceManager.GetString("vivediag_update_fail_while_eol", resourceCulture);
            }
        }
        
        public static string vivediag_update_notification_while_eol {
            get {
                return ResourceManager.GetString("vivediag_update_notification_while_eol", resourceCulture);
            }
        }
        
        public static string tellemex_and_device_setup_capital {
            get {
                return ResourceManager.GetString("tellemex_and_device_setup_capital", resourceCulture);
            }
        }
        
        public static string tellemex_help_center_camel_case {
            get {
                return ResourceManager.GetString("tellemex_help_center_camel_case", resourceCulture);
            }
        }
        
        public static string tellemex_setup_capital {
            get {
                return ResourceManager.GetString("tellemex_setup_capital", resourceCulture);
            }
        }
        
        public static string tellemex_setup_complete_desc_line_1 {
            get {
                return ResourceManager.GetString("tellemex_setup_complete_desc_line_1", resourceCulture);
            }
        }
        
        public static string tellemex_setup_complete_desc_line_2 {
            get {
                return ResourceManager.GetString("tellemex_setup_complete_desc_line_2", resourceCulture);
            }
        }
        
        public static string tellemex_user {
            get {
                return ResourceManager.GetString("tellemex_user", resourceCulture);
            }
        }
        
        public static string tellemex_vr_button_tooltip {
            get {
                return ResourceManager.GetString("tellemex_vr_button_tooltip", resourceCulture);
            }
        }
        
        public static string vr_country_setting_confirm {
            get {
                return ResourceManager.GetString("vr_country_setting_confirm", resourceCulture);
            }
        }
        
        public static string vr_country_setting_confirm_note {
            get {
                return ResourceManager.GetString("vr_country_setting_confirm_note", resourceCulture);
            }
        }
        
        public static string vr_country_setting_confirm_summary {
            get {
                return ResourceManager.GetString("vr_country_setting_confirm_summary", resourceCulture);
            }
        }
        
        public static string vr_country_setting_confirm_title {
            get {
                return ResourceManager.GetString("vr_country_setting_confirm_title", resourceCulture);
            }
        }
        
        public static string vr_country_setting_next {
            get {
                return ResourceManager.GetString("vr_country_setting_next", resourceCulture);
            }
        }
        
        public static string vr_country_setting_note {
            get {
                return ResourceManager.GetString("vr_country_setting_note", resourceCulture);
            }
        }
        
        public static string vr_country_setting_title {
            get {
                return ResourceManager.GetString("vr_country_setting_title", resourceCulture);
            }
        }
        
        public static string vr_country_setting_update_location {
            get {
                return ResourceManager.GetString("vr_country_setting_update_location", resourceCulture);
            }
        }
        
        public static string vr_notifications_disk_full_warning {
            get {
                return ResourceManager.GetString("vr_notifications_disk_full_warning", resourceCulture);
            }
        }
        
        public static string vr_notifications_less {
            get {
                return ResourceManager.GetString("vr_notifications_less", resourceCulture);
            }
        }
        
        public static string vr_notifications_more {
            get {
                return ResourceManager.GetString("vr_notifications_more", resourceCulture);
            }
        }
        
        public static string vr_notifications_no_notifications {
            get {
                return ResourceManager.GetString("vr_notifications_no_notifications", resourceCulture);
            }
        }
        
        public static string vr_notifications_view_details {
            get {
                return ResourceManager.GetString("vr_notifications_view_details", resourceCulture);
            }
        }
        
        public static string wait_for_signing_in_message {
            get {
                return ResourceManager.GetString("wait_for_signing_in_message", resourceCulture);
            }
        }
        
        public static string wallet_capital {
            get {
                return ResourceManager.GetString("wallet_capital", resourceCulture);
            }
        }
        
        public static string wishlist {
            get {
                return ResourceManager.GetString("wishlist", resourceCulture);
            }
        }
        
        public static string wishlist_capital {
            get {
                return ResourceManager.GetString("wishlist_capital", resourceCulture);
            }
        }
    }
}
