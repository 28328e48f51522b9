/*
 * Reads the module's settings from its own LiveMonitor.config under the module's resource path,
 * not from the site configuration, and exposes them as a lazily built singleton. The file is found
 * through the virtual path provider. When it isn't backed by a local file, its content is copied
 * to a temporary file that the configuration API can open by path. The properties map the
 * liveMonitor section's attributes and child elements.
 */
using EPiServer.Shell;
using EPiServer.Web.Hosting;
using System;
using System.Configuration;
using System.IO;
using System.Web.Hosting;

namespace EPiServer.LiveMonitor.Configuration
{
    public class LiveMonitorSection : ConfigurationSection
    {
        private static object _lock = new object();

        private static LiveMonitorSection settings = null;

        /// <summary>
        /// Double-checked and cached in a static field, so later edits to the file are not seen
        /// until the AppDomain restarts.
        /// </summary>
        public static LiveMonitorSection Instance
        {
            get
            {
                if (settings == null)
                {
                    lock (_lock)
                    {
                        if (settings == null)
                        {
                            var path = Paths.ToResource(typeof(LiveMonitorSection), "LiveMonitor.config");
                            var virtualFile = HostingEnvironment.VirtualPathProvider.GetFile(path);
                            if (virtualFile == null)
                            {
                                throw new InvalidOperationException(path + "is missing");
                            }

                            string localPath;
                            // VirtualFileEx exposes the file's disk path directly, so no copy is
                            // needed.
                            if (virtualFile is VirtualFileEx)
                            {
                                localPath = ((VirtualFileEx)virtualFile).LocalPath;
                            }
                            else
                            {
                                // Other providers may serve the file from elsewhere, so its bytes
                                // are copied to a new temporary file first.
                                localPath = System.IO.Path.GetTempFileName();
                                using (Stream localFile = System.IO.File.Open(localPath, FileMode.OpenOrCreate))
                                using (Stream virtualStream = virtualFile.Open())
                                {
                                    byte[] buf = new byte[1024];
                                    int numBytesRead = 0;
                                    // Copies in 1024-byte chunks until Read returns 0 at the end
                                    // of the stream.
                                    while (0 < (numBytesRead = virtualStream.Read(buf, 0, 1024)))
                                    {
                                        localFile.Write(buf, 0, numBytesRead);
                                    }
                                    localFile.Flush();
                                    localFile.Close();
                                    virtualStream.Close();
                                }
                            }
                            // The as cast yields null if the file has no liveMonitor section of
                            // this type. settings then stays null, and the next access tries the
                            // load again.
                            settings = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = localPath }, ConfigurationUserLevel.None).GetSection("liveMonitor") as LiveMonitorSection;
                        }
                    }
                }
                return settings;
            }
        }

        /// <summary>
        /// Optional attributes like this one fall back to their DefaultValue when omitted.
        /// </summary>
        [ConfigurationProperty("enableGadget", IsRequired = false, DefaultValue = false)]
        public bool EnableGadget
        {
            get
            {
                return (bool)this["enableGadget"];
            }
        }

        [ConfigurationProperty("pushInterval", IsRequired = false, DefaultValue = 0.5)]
        public double PushInterval
        {
            get
            {
                return (double)this["pushInterval"];
            }
        }

        /// <summary>
        /// Marked required, so the configuration file must supply it despite the declared default.
        /// </summary>
        [ConfigurationProperty("visitorActiveEntryTimeout", IsRequired = true, DefaultValue = 2.0)]
        public double VisitorActiveEntryTimeout
        {
            get
            {
                return (double)this["visitorActiveEntryTimeout"];
            }
        }

        [ConfigurationProperty("visitorHistoryEntryTimeout", IsRequired = true, DefaultValue = 5.0)]
        public double VisitorHistoryEntryTimeout
        {
            get
            {
                return (double)this["visitorHistoryEntryTimeout"];
            }
        }

        /// <summary>
        /// TransferStatistics reads this as hours. The default of 24 gives a queue of 240
        /// six-minute buckets.
        /// </summary>
        [ConfigurationProperty("collectingTransferTimeWindow", IsRequired = true, DefaultValue = 24.0)]
        public double CollectingTransferTimeWindow
        {
            get
            {
                return (double)this["collectingTransferTimeWindow"];
            }
        }

        /// <summary>
        /// Optional element; RealtimeTransportElement supplies its own URL fallback.
        /// </summary>
        [ConfigurationProperty("realtimeTransport", IsRequired = false)]
        public RealtimeTransportElement RealtimeTransport
        {
            get
            {
                return (RealtimeTransportElement)this["realtimeTransport"];
            }
            set
            {
                this["realtimeTransport"] = value;
            }
        }

        [ConfigurationProperty("monitoringTarget", IsRequired = true)]
        public MonitoringTargetElement MonitoringTarget
        {
            get
            {
                return (MonitoringTargetElement)this["monitoringTarget"];
            }
            set
            {
                this["monitoringTarget"] = value;
            }
        }

        [ConfigurationProperty("themes", IsRequired = true)]
        public ThemeCollection Themes
        {
            get
            {
                return (ThemeCollection)this["themes"];
            }
            set
            {
                this["themes"] = value;
            }
        }

        [ConfigurationProperty("animations", IsRequired = true)]
        public AnimationCollection Animations
        {
            get
            {
                return (AnimationCollection)this["animations"];
            }
            set
            {
                this["animations"] = value;
            }
        }
    }
}
