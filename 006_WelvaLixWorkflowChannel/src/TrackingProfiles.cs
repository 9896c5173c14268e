/*
 * Chooses a System.Activities tracking profile for a workflow from a profile name and a workflow
 * display name. GetProfile first reads the system.serviceModel/tracking configuration section. If
 * that section is absent, it only looks up a fixed set of built-in profiles. Otherwise it prefers
 * a configured profile, then a built-in one, then an empty one. The built-in profiles are made by
 * private factory methods that build a new instance on every call, so no state is shared between
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Activities.Tracking;
using System.ServiceModel.Activities.Tracking.Configuration;
using System.Web.Configuration;
using System.Diagnostics;

namespace WelvaLix.WorkflowChannel
{
    public class TrackingProfiles
    {
        /// <summary>
        /// Returns null only when the tracking section is missing and the name matches no built-in
        /// profile, including a null name. When the section exists, some profile always comes back.
        /// Each branch writes the chosen source to Trace.
        /// </summary>
        public static System.Activities.Tracking.TrackingProfile GetProfile(string profileName, string displayName)
        {
            System.Activities.Tracking.TrackingProfile profile = null;

            TrackingSection trackingSection = (TrackingSection)System.Configuration.ConfigurationManager.GetSection("system.serviceModel/tracking");
            // Without a tracking section there is no empty-profile fallback, so an unknown name
            // produces null here and the trace prints "null".
            if (trackingSection == null)
            {
                profile = FindStandardProfile(profileName);

                Trace.WriteLine(string.Format("Standard profile: {0}", profile != null ? profile.Name : "null"));
                return profile;
            }
            

            // From here on, a null name is matched against configured entries as an empty string.
            if (profileName == null) profileName = "";
            // Matches on exact name plus either the exact display name or a "*" definition id. For
            // example, suppose config lists "Health"/"*" first and "Health"/"OrderFlow" second.
            // With displayName "OrderFlow", both entries match, and FirstOrDefault below picks the
            // wildcard one because it comes first in config order.
            var profileQuery = new List<System.Activities.Tracking.TrackingProfile>(trackingSection.TrackingProfiles)
                    .Where(p => p.Name == profileName && (p.ActivityDefinitionId == displayName  || p.ActivityDefinitionId == "*"));

            // The query is deferred, so it is enumerated once here and again by FirstOrDefault.
            if (profileQuery.Count() == 0)
            {
                // A built-in profile is used only when no configured entry matched. So a config
                // entry named "Health" with a matching id overrides the built-in "Health".
                profile = FindStandardProfile(profileName);
                if (profile == null)
                {
                    // Falls back to a profile with no queries and no name, bound to the caller's
                    // display name. The trace therefore logs the default Name.
                    profile = new System.Activities.Tracking.TrackingProfile() { ActivityDefinitionId = displayName };
                    Trace.WriteLine(string.Format("Empty profile: {0}", profile.Name));
                }
                else
                {
                    Trace.WriteLine(string.Format("Standard profile: {0}", profile.Name));
                }
            }
            else
            {
                profile = profileQuery.FirstOrDefault();
                Trace.WriteLine(string.Format("Config Profile: {0}", profile.Name));
            }


            return profile;
        }

        /// <summary>
        /// Uses a case-sensitive exact switch on the name. A null name or any other string falls to
        /// default and returns null.
        /// </summary>
        private static System.Activities.Tracking.TrackingProfile FindStandardProfile(string profileName)
        {
            switch (profileName)
            {
                case "Troubleshooting":
                    return TroubleshootingProfile();
                case "E2E":
                    return EndToEndProfile();
                case "Health":
                    return HealthProfile();
                case "Health2":
                    return HealthProfile2();
                case "Health3":
                    return HealthProfile3();
                case "ErrorsOnly":
                    return ErrorsOnlyProfile();
                case "Off":
                    return OffProfile();
                default:
                    return null;
            }
        }

        /// <summary>
        /// This is the broadest built-in profile. It has one query of every type shown, each with
        /// wildcards. It also captures all variables and arguments of every activity state record,
        /// and every annotation.
        /// </summary>
        private static System.Activities.Tracking.TrackingProfile TroubleshootingProfile()
        {
            return new System.Activities.Tracking.TrackingProfile()
            {
                ActivityDefinitionId = "*",
                Name = "Troubleshooting",
                Queries = 
                {
                    new WorkflowInstanceQuery
                    {
                        States = {
                            "*"
                        },
                        QueryAnnotations = {
                            { "*", "*" }
                        }
                    },
                    new ActivityStateQuery
                    {
                        ActivityName = "*",
                        States = { "*" },
                        Variables = { "*" },
                        Arguments = { "*" },
                        QueryAnnotations = {
                            { "*", "*" }
                        }
                    },
                    new CustomTrackingQuery
                    {
                        Name = "*",
                        ActivityName = "*",
                        QueryAnnotations = {
                            { "*", "*" }
                        }
                    },
                    new CancelRequestedQuery
                    {
                        ActivityName = "*",
                        ChildActivityName  = "*",
                        QueryAnnotations = {
                            { "*", "*" }
                        }
                    },
                    new FaultPropagationQuery
                    {
                        FaultHandlerActivityName = "*",
                        FaultSourceActivityName = "*",
                        QueryAnnotations = {
                            { "*", "*" }
                        }
                    },
                    new BookmarkResumptionQuery
                    {
                        Name = "*",
                        QueryAnnotations = {
                            { "*", "*" }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Sets only the name. It has no ActivityDefinitionId and no queries.
        /// </summary>
        private static System.Activities.Tracking.TrackingProfile EndToEndProfile()
        {
            return new System.Activities.Tracking.TrackingProfile()
            {
                Name = "E2E",

            };
        }

        /// <summary>
        /// Takes all workflow instance states, all custom records, cancel requests and fault
        /// propagation. Unlike Troubleshooting, it has no activity state or bookmark resumption
        /// queries and no annotations.
        /// </summary>
        private static System.Activities.Tracking.TrackingProfile HealthProfile()
        {
            return new System.Activities.Tracking.TrackingProfile
            {
                Name = "Health",
                ActivityDefinitionId = "*",
                Queries = {
                        new WorkflowInstanceQuery
                        {
                            States = { "*" },
                        },
                        new CustomTrackingQuery
                        {
                            Name = "*",
                            ActivityName = "*"
                        },
                        new CancelRequestedQuery
                        {
                            ActivityName = "*",
                            ChildActivityName  = "*"
                        },
                        new FaultPropagationQuery
                        {
                            FaultHandlerActivityName = "*",
                            FaultSourceActivityName = "*"
                        }
                    }
            };
        }

        /// <summary>
        /// The narrowest health variant: a few instance lifecycle states plus faults, with no
        /// custom tracking records.
        /// </summary>
        private static System.Activities.Tracking.TrackingProfile HealthProfile3()
        {
            return new System.Activities.Tracking.TrackingProfile
            {
                Name = "Health3",
                ActivityDefinitionId = "*",
                Queries = {
                        new WorkflowInstanceQuery
                        {
                            // Lists the instance states by name instead of "*", so instance states
                            // other than these four are not selected.
                            States = { "Started", "Completed", "Terminated", "UnhandledException" },
                        },
                        
                        new FaultPropagationQuery
                        {
                            FaultHandlerActivityName = "*",
                            FaultSourceActivityName = "*"
                        }
                    }
            };

        }
        /// <summary>
        /// Same as Health3, plus custom tracking records, but only those from activities named
        /// "Log".
        /// </summary>
        private static System.Activities.Tracking.TrackingProfile HealthProfile2()
        {
            
            return new System.Activities.Tracking.TrackingProfile
            {
                Name = "Health2",
                ActivityDefinitionId = "*",
                Queries = {
                        new WorkflowInstanceQuery
                        {
                            // The state list is identical to Health3, so the two profiles differ
                            // only in the custom tracking query.
                            States = { "Started", "Completed", "Terminated", "UnhandledException" },
                        },
                        new CustomTrackingQuery
                        {
                            Name = "*",
                            ActivityName = "Log"
                        },
                        new FaultPropagationQuery
                        {
                            FaultHandlerActivityName = "*",
                            FaultSourceActivityName = "*"
                        }
                    }
            };
        }

        /// <summary>
        /// Has a single fault propagation query matching any handler and any source activity.
        /// </summary>
        private static System.Activities.Tracking.TrackingProfile ErrorsOnlyProfile()
        {
            return new System.Activities.Tracking.TrackingProfile()
            {
                Name = "ErrorsOnly",
                ActivityDefinitionId = "*",
                Queries = {
                        new FaultPropagationQuery
                        {
                            FaultHandlerActivityName = "*",
                            FaultSourceActivityName = "*"
                        }
                    }
            };
        }

        /// <summary>
        /// Sets a name and an empty ActivityDefinitionId, and adds no queries.
        /// </summary>
        private static System.Activities.Tracking.TrackingProfile OffProfile()
        {
            return new System.Activities.Tracking.TrackingProfile()
            {
                Name = "Off",
                ActivityDefinitionId = ""
            };
        }
    }
}
