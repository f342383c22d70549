global using RalvoRio;
global using Remote_Drive_Manager.Utility;
