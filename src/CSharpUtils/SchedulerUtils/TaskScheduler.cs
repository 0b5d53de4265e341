using System;
using Microsoft.Win32.TaskScheduler;
using System.Security.AccessControl;
using System.Security.Principal;
using CSharpUtils.CSLogger;
using CSharpUtils.CommonUtils;
using CSharpUtils.ErrorHandler;

namespace CSharpUtils.SchedulerUtils
{
    /// <summary>
    /// Static helpers over the Task Scheduler. Exceptions never leave these methods; they are
    /// logged and, except in DeleteSchedulerTask, recorded in CErrorHandler.
    /// </summary>
    class TaskScheduler
    {
        /* creates scheduler task 
         * to run exe at logon of the current user (by sid) and repeatedly during the day.
         *
         * TaskLogonType can be 
         *   None – The logon is not modified.
         *   Group – The logon is for all members of the group. Thus, the identity of the task will be an unordered list of SIDs.
         *   InteractiveToken – The logon must be performed interactively.
         *   InteractiveTokenOrPassword – Use the existing interactive token to run the task, if available. If the interactive token is not available, use the supplied password to run the task.
         *   Password – The logon requires a password. When setting the Principal.Logon property this value is ignored.
         *   S4U – Use an existing interactive token to run a task. The user must log on using a service for user (S4U) logon. When an S4U logon is used, no password is stored by the system and there is no access to either the network or to encrypted files.
         *   ServiceAccount – The service will log on as a service for user and has no privileges or profile on the computer. When this value is used for registering a task, the Password parameter of the Save method must be a NULL pointer, signifying that no password is required.
         */
        public static bool CreateSchedulerTaskForStdUser( string task_name, string task_Description, string executable_path, 
            string arguments, TaskLogonType logonType, ILogger logger_handle = null)
        {
            bool is_success = false;
            // This is both the delay before the first run and the repeat interval. A task created
            // at 09:00 runs at 13:00, 17:00, 21:00, 01:00, 05:00 and 09:00 inside its one-day
            // repetition window. The daily trigger then starts the cycle again at 13:00.
            int run_interval_in_hours = 4;
            try
            {
                if( logger_handle != null)
                    logger_handle.Trace(string.Format("starting to create scheduler task task_name:{0} executable_path:{1} ", task_name, executable_path), "CreateSchedulerTaskForStdUser");

                // A task with the same name is left untouched and still counts as success, so
                // changed arguments or settings are never applied to it.
                if( !CheckIfTaskAlreadyExist( task_name, logger_handle))
                {
                    DailyTrigger dlytrigger = new DailyTrigger(1)
                    {
                        StartBoundary = (DateTime.Now).AddHours(run_interval_in_hours),
                        Repetition = new RepetitionPattern(TimeSpan.FromHours(run_interval_in_hours), TimeSpan.FromDays(1), false),
                        DaysInterval = 1,
                        Enabled = true
                    };
                    ExecAction exec_action = new ExecAction(executable_path, arguments, null);
                    Task createdTask = TaskService.Instance.AddTask(task_name, dlytrigger, exec_action, null, null, TaskLogonType.InteractiveToken);

				    if(createdTask!=null)
				    {
					    //Setting the description for the task
					    createdTask.Definition.RegistrationInfo.Description = task_Description;
					    //Setting the author for the task.
					    createdTask.Definition.RegistrationInfo.Author = "EvdezaAssist";
					    //Logon type of the Task is set based on Input
					    createdTask.Definition.Principal.LogonType	= logonType;
					    //Started task to run only if the network is available.
					    createdTask.Definition.Settings.RunOnlyIfNetworkAvailable = true;

					    //Multiple instances of the tasks will be ignored if one is already running
					    createdTask.Definition.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
					    // LUA keeps the task at standard user rights. The admin variant uses
					    // Highest instead.
					    createdTask.Definition.Principal.RunLevel = TaskRunLevel.LUA;
					    createdTask.Definition.Settings.DisallowStartIfOnBatteries = false;
					    createdTask.Definition.Settings.StopIfGoingOnBatteries = false;

					    //create the LogonTrigger for the task 
					    //Get SID information for the current user   
					    string sid_val = CommonUtils.Utils.GetCurrentSID( logger_handle);
					    // Restricting the logon trigger to the current user's SID means other
					    // users' logons do not start the task. It is added after AddTask, so it
					    // too depends on RegisterChanges.
					    createdTask.Definition.Triggers.Add(new LogonTrigger { UserId = sid_val });
					    // This must come before the security changes, because TaskSecurity below
					    // reads the descriptor of the registered task.
					    createdTask.RegisterChanges();

					    TaskSecurity securitySettings = new TaskSecurity(createdTask, AccessControlSections.Owner | AccessControlSections.Group
                        | AccessControlSections.Access);
					    if( securitySettings != null) {
						    if( logger_handle != null)
							    logger_handle.Info( "Setting access to current use to delete task", "CreateSchedulerTaskForStdUser");

						    // Grants the running user full control, so that user can later delete
						    // the task.
						    securitySettings.AddAccessRule(new TaskAccessRule(
						    WindowsIdentity.GetCurrent().User, TaskRights.FullControl, AccessControlType.Allow));
						    // Writes owner, group and access list back together, replacing the
						    // task's current descriptor.
						    createdTask.SetSecurityDescriptorSddlForm( securitySettings.GetSecurityDescriptorSddlForm( AccessControlSections.All), TaskSetSecurityOptions.None);
					    }
					    is_success = true;
                        if( logger_handle != null)
                            logger_handle.Info( "Scheduler created successfully", "CreateSchedulerTaskForStdUser");
                    }
                    else
                    {
                        if( logger_handle != null)
                            logger_handle.Info( "Error in Scheduler creation", "CreateSchedulerTaskForStdUser");
                    }
                }
                else
                {
                    if( logger_handle != null)
                        logger_handle.Info("Task already exist", "CreateSchedulerTaskForStdUser");
                is_success = true;

                }
            }
            catch (Exception e)
            {
                // An exception after AddTask leaves the task registered while false is returned.
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "CreateSchedulerTaskForStdUser");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            return is_success;
        }

        //when scheduler task needs to be created for Admin, use this function
        public static bool CreateSchedulerTaskForAdmin( string task_name, string task_Description, string executable_path,
            string arguments, TaskLogonType logonType, ILogger logger_handle = null)
        {
            bool is_success = false;
            int run_interval_in_hours = 4;
            try
            {
                if( logger_handle != null)
                    logger_handle.Trace(string.Format("starting to create scheduler task task_name:{0} executable_path:{1} ", task_name, executable_path), "CreateSchedulerTaskForAdmin");

                // This method uses its own TaskService, disposed at the end. The other methods
                // share TaskService.Instance.
                using( TaskService ts = new TaskService())
                {
                    // Any task with this name is removed first, so the task is always rebuilt from
                    // these settings. A failed delete is only logged and does not stop
                    // registration.
                    DeleteSchedulerTask( task_name, logger_handle);
                    TaskDefinition task_definition = ts.NewTask();
                    task_definition.Actions.Add( new ExecAction( executable_path, arguments, null));

                    // Same four-hour schedule as in CreateSchedulerTaskForStdUser.
                    DailyTrigger dlytrigger = new DailyTrigger(1)
                    {
                        StartBoundary = (DateTime.Now).AddHours(run_interval_in_hours),
                        Repetition = new RepetitionPattern(TimeSpan.FromHours(run_interval_in_hours), TimeSpan.FromDays(1), false),
                        DaysInterval = 1,
                        Enabled = true
                    };
                    
                    task_definition.Triggers.Add( dlytrigger);

                    //create the LogonTrigger for the task 
                    LogonTrigger logonTrigger = new LogonTrigger();
                    // With no UserId, this trigger fires at the logon of any user.
                    task_definition.Triggers.Add(logonTrigger);

                    //Setting the description for the task
                    task_definition.RegistrationInfo.Description = task_Description;

                    //Task shuld run with Administrator privilege
                    task_definition.Principal.RunLevel	= TaskRunLevel.Highest;

                    //Setting the run exe only if the network is available.
                    task_definition.Settings.RunOnlyIfNetworkAvailable = true;

                    //Setting so that multiple instances of the tasks will be stopped, 
                    //if already a instance of the task is running
                    task_definition.Settings.MultipleInstances = TaskInstancesPolicy.StopExisting;

                    //Setting the author for the task.
                    task_definition.RegistrationInfo.Author = "EvdezaAssist";

                    task_definition.Settings.DisallowStartIfOnBatteries = false;
                    task_definition.Settings.StopIfGoingOnBatteries = false;

                    //Registering the task under SYSTEM account
                    ts.RootFolder.RegisterTaskDefinition( task_name, task_definition, TaskCreation.CreateOrUpdate, "SYSTEM", null, logonType);
                    // Reached only when registration under SYSTEM, with no password and the
                    // caller's logonType, did not throw.
                    is_success = true;

                    if( logger_handle != null)
                        logger_handle.Info( "Scheduler created", "CreateSchedulerTaskForAdmin");
                }

            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "CreateSchedulerTaskForAdmin");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            return is_success;
        }

        /* deletes the already scheduled task by name
         * 
         */
        
        public static bool DeleteSchedulerTask( string task_name, ILogger logger_handle = null)
        {
            // Stays true in every case: for a missing task and for an exception while finding or
            // deleting. Failures show only in the log.
            bool is_success = true;
            try
            {
                Task task = TaskService.Instance.FindTask( task_name, true);
                if( task != null)
                {
                    // The task may sit in a subfolder, so it is deleted from its own folder.
                    task.Folder.DeleteTask( task.Name);
                    if( logger_handle != null)
                        logger_handle.Info("Scheduler task deleted", "DeleteSchedulerTask");
                }

            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "DeleteSchedulerTask");
            }

            return is_success;
        }
        /* checks whether the task with given name
         * already exist in task scheduler or not.
         * 
         * returns true if the task exist.
         */
        public static bool CheckIfTaskAlreadyExist( string task_name, ILogger logger_handle = null)
        {
            // Any exception, including access denied, leaves this false, so callers treat an
            // unreadable scheduler as having no such task.
            bool is_task_exist = false;
            try
            {
                TaskService ts = TaskService.Instance;

                // All folders are searched, so a task with this name in any folder counts as
                // existing.
                if( ts != null && ts.FindTask( task_name, true) != null)
                    is_task_exist = true;
            }
            catch (UnauthorizedAccessException e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred Access denied. msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "CheckIfTaskAlreadyExist");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "CheckIfTaskAlreadyExist");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            return is_task_exist;
        }
    }

}
