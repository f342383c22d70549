namespace Remote_Drive_Manager.Strings
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Strings
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings()
        {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Remote_Drive_Manager.Strings.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
        
        internal static string brirorix_collaborationfolder
        {
            get
            {
                return ResourceManager.GetString("brirorix_collaborationfolder", resourceCulture);
            }
        }

        internal static string brirorix_mycollection
        {
            get
            {
                return ResourceManager.GetString("brirorix_mycollection", resourceCulture);
            }
        }
        
        internal static string brirorix_mysyncfolder
        {
            get
            {
                return ResourceManager.GetString("brirorix_mysyncfolder", resourceCulture);
            }
        }
        
        internal static string brirorix_projectspace
        {
            get
            {
                return ResourceManager.GetString("brirorix_projectspace", resourceCulture);
            }
        }
        
        internal static string Btn_back
        {
            get
            {
                return ResourceManager.GetString("Btn_back", resourceCulture);
            }
        }
        
        internal static string btn_login
        {
            get
            {
                return ResourceManager.GetString("btn_login", resourceCulture);
            }
        }
        
        internal static string btn_logout
        {
            get
            {
                return ResourceManager.GetString("btn_logout", resourceCulture);
            }
        }

        internal static string Btn_Next
        {
            get
            {
                return ResourceManager.GetString("Btn_Next", resourceCulture);
            }
        }
        internal static string Business_Edition
        {
            get
            {
                return ResourceManager.GetString("Business_Edition", resourceCulture);
            }
        }
        
        internal static string Button_BuyNow
        {
            get
            {
                return ResourceManager.GetString("Button_BuyNow", resourceCulture);
            }
        }
        
        internal static string Button_OK
        {
            get
            {
                return ResourceManager.GetString("Button_OK", resourceCulture);
            }
        }
        
        internal static string close
        {
            get
            {
                return ResourceManager.GetString("close", resourceCulture);
            }
        }
        
        internal static string dialog_logout_message
        {
            get
            {
                return ResourceManager.GetString("dialog_logout_message", resourceCulture);
            }
        }
        
        internal static string drive_name_restriction
        {
            get
            {
                return ResourceManager.GetString("drive_name_restriction", resourceCulture);
            }
        }
        
        internal static string Error_Msg_Net
        {
            get
            {
                return ResourceManager.GetString("Error_Msg_Net", resourceCulture);
            }
        }
        
        internal static string errorhint_account_pw_incorrect
        {
            get
            {
                return ResourceManager.GetString("errorhint_account_pw_incorrect", resourceCulture);
            }
        }
        
        internal static string errorhint_account_signup_blank
        {
            get
            {
                return ResourceManager.GetString("errorhint_account_signup_blank", resourceCulture);
            }
        }
        
        internal static string errorhint_cannot_login
        {
            get
            {
                return ResourceManager.GetString("errorhint_cannot_login", resourceCulture);
            }
        }
        
        internal static string errorhint_server_connection_fail
        {
            get
            {
                return ResourceManager.GetString("errorhint_server_connection_fail", resourceCulture);
            }
        }
        
        internal static string errorhint_setup_beginning_not_digital
        {
            get
            {
                return ResourceManager.GetString("errorhint_setup_beginning_not_digital", resourceCulture);
            }
        }
        
        internal static string errorhint_setup_name_format
        {
            get
            {
                return ResourceManager.GetString("errorhint_setup_name_format", resourceCulture);
            }
        }
        
        internal static string errorhint_sync_drive
        {
            get
            {
                return ResourceManager.GetString("errorhint_sync_drive", resourceCulture);
            }
        }
        
        internal static string errorhint_verification_fail
        {
            get
            {
                return ResourceManager.GetString("errorhint_verification_fail", resourceCulture);
            }
        }
        
        internal static string exit_confirm_context
        {
            get
            {
                return ResourceManager.GetString("exit_confirm_context", resourceCulture);
            }
        }
        
        internal static string exit_confirm_title
        {
            get
            {
                return ResourceManager.GetString("exit_confirm_title", resourceCulture);
            }
        }
        
        internal static string forgot_password_button
        {
            get
            {
                return ResourceManager.GetString("forgot_password_button", resourceCulture);
            }
        }
        
        internal static string forgot_password_service_url
        {
            get
            {
                return ResourceManager.GetString("forgot_password_service_url", resourceCulture);
            }
        }
        
        internal static string forgot_password_unavailable
        {
            get
            {
                return ResourceManager.GetString("forgot_password_unavailable", resourceCulture);
            }
        }
        
        internal static string helpbar_about_version
        {
            get
            {
                return ResourceManager.GetString("helpbar_about_version", resourceCulture);
            }
        }
        
        internal static string helpbar_get_log_file
        {
            get
            {
                return ResourceManager.GetString("helpbar_get_log_file", resourceCulture);
            }
        }

        internal static string LDAP_error_code_1525
        {
            get
            {
                return ResourceManager.GetString("LDAP_error_code_1525", resourceCulture);
            }
        }
        
        internal static string LDAP_error_code_1530
        {
            get
            {
                return ResourceManager.GetString("LDAP_error_code_1530", resourceCulture);
            }
        }
        
        internal static string LDAP_error_code_1532
        {
            get
            {
                return ResourceManager.GetString("LDAP_error_code_1532", resourceCulture);
            }
        }
        
        internal static string LDAP_error_code_1533
        {
            get
            {
                return ResourceManager.GetString("LDAP_error_code_1533", resourceCulture);
            }
        }
        
        internal static string LDAP_error_code_1701
        {
            get
            {
                return ResourceManager.GetString("LDAP_error_code_1701", resourceCulture);
            }
        }
        
        internal static string LDAP_error_code_1773
        {
          get
          {
            return ResourceManager.GetString("LDAP_error_code_1773", resourceCulture);
          }
        }
        
        internal static string ldp_msg1
        {
            get
            {
                return ResourceManager.GetString("ldp_msg1", resourceCulture);
            }
        }
        
        internal static string ldp_msg2
        {
            get
            {
                return ResourceManager.GetString("ldp_msg2", resourceCulture);
            }
        }
        
        internal static string login_account_hint
        {
            get
            {
                return ResourceManager.GetString("login_account_hint", resourceCulture);
            }
        }

        internal static string login_continue
        {
            get
            {
                return ResourceManager.GetString("login_continue", resourceCulture);
            }
        }

        internal static string login_new_account
        {
            get
            {
                return ResourceManager.GetString("login_new_account", resourceCulture);
            }
        }
        
        internal static string login_otp_input
        {
            get
            {
                return ResourceManager.GetString("login_otp_input", resourceCulture);
            }
        }
        
        internal static string login_password_help
        {
            get
            {
                return ResourceManager.GetString("login_password_help", resourceCulture);
            }
        }
        
        
        internal static string login_password_hint
        {
            get
            {
                return ResourceManager.GetString("login_password_hint", resourceCulture);
            }
        }
        
        internal static string login_service_url
        {
            get
            {
                return ResourceManager.GetString("login_service_url", resourceCulture);
            }
        }
        
        internal static string login_title
        {
            get
            {
                return ResourceManager.GetString("login_title", resourceCulture);
            }
        }
        
        internal static string maximum_characters
        {
            get
            {
                return ResourceManager.GetString("maximum_characters", resourceCulture);
            }
        }
        
        internal static string no_symbols
        {
            get
            {
                return ResourceManager.GetString("no_symbols", resourceCulture);
            }
        }
        
        internal static string no_tabs
        {
            get
            {
                return ResourceManager.GetString("no_tabs", resourceCulture);
            }
        }
        
        internal static string only_for_purchased_user
        {
            get
            {
                return ResourceManager.GetString("only_for_purchased_user", resourceCulture);
            }
        }
        
        internal static string or_start_trial
        {
            get
            {
                return ResourceManager.GetString("or_start_trial", resourceCulture);
            }
        }
        
        internal static string paid_plan_expired
        {
            get
            {
                return ResourceManager.GetString("paid_plan_expired", resourceCulture);
            }
        }
        
        internal static string paid_user_unlimited
        {
            get
            {
                return ResourceManager.GetString("paid_user_unlimited", resourceCulture);
            }
        }
        
        internal static string password_message_expired
        {
            get
            {
                return ResourceManager.GetString("password_message_expired", resourceCulture);
            }
        }
        
        internal static string rd_captcha_error
        {
            get
            {
                return ResourceManager.GetString("rd_captcha_error", resourceCulture);
            }
        }
        
        internal static string Remember_Service_URL
        {
            get
            {
                return ResourceManager.GetString("Remember_Service_URL", resourceCulture);
            }
        }
        
        internal static string reset_password_message
        {
            get
            {
                return ResourceManager.GetString("reset_password_message", resourceCulture);
            }
        }
        
        internal static string security_description
        {
            get
            {
                return ResourceManager.GetString("security_description", resourceCulture);
            }
        }
        
        internal static string security_title
        {
            get
            {
                return ResourceManager.GetString("security_title", resourceCulture);
            }
        }
        
        internal static string settings_auto_start
        {
            get
            {
                return ResourceManager.GetString("settings_auto_start", resourceCulture);
            }
        }
        
        internal static string settings_drive_letter
        {
            get
            {
                return ResourceManager.GetString("settings_drive_letter", resourceCulture);
            }
        }
        
        internal static string settings_drive_name
        {
            get
            {
                return ResourceManager.GetString("settings_drive_name", resourceCulture);
            }
        }


        internal static string SG_Err_1300 {
            get {
                return ResourceManager.GetString("SG_Err_1300", resourceCulture);
            }
        }
        
        internal static string SG_Error_1300
        {
            get
            {
                return ResourceManager.GetString("SG_Error_1300", resourceCulture);
            }
        }
        
        internal static string SSO_login
        {
            get
            {
                return ResourceManager.GetString("SSO_login", resourceCulture);
            }
        }
        
        internal static string SSO_login_cancel
        {
            get
            {
                return ResourceManager.GetString("SSO_login_cancel", resourceCulture);
            }
        }
        
        internal static string SSO_unavailable
        {
            get
            {
                return ResourceManager.GetString("SSO_unavailable", resourceCulture);
            }
        }
        
        internal static string SSO_URL
        {
            get
            {
                return ResourceManager.GetString("SSO_URL", resourceCulture);
            }
        }

        internal static string start_trial {
            get {
                return ResourceManager.GetString("start_trial", resourceCulture);
            }
        }
        
        internal static string systemtray_exit
        {
            get
            {
                return ResourceManager.GetString("systemtray_exit", resourceCulture);
            }
        }
        
        internal static string trial_expired
        {
            get
            {
                return ResourceManager.GetString("trial_expired", resourceCulture);
            }
        }
        
        internal static string trial_expires_after_days
        {
            get
            {
                return ResourceManager.GetString("trial_expires_after_days", resourceCulture);
            }
        }
        
        internal static string upgrade_now
        {
            get
            {
                return ResourceManager.GetString("upgrade_now", resourceCulture);
            }
        }
        
        internal static string upgrade_to_use
        {
            get
            {
                return ResourceManager.GetString("upgrade_to_use", resourceCulture);
            }
        }
        
        internal static string WebView2Req
        {
            get
            {
                return ResourceManager.GetString("WebView2Req", resourceCulture);
            }
        }
    }
}
