// log4net reads its configuration from App_Data (the file LogService reads and rewrites).
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "App_Data/config.Release.log4net", Watch = true)]
