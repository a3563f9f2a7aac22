namespace NortaRio._3dsmax_plugin
{
    /// <summary>
    /// The MAXScript that the plug-in hands to 3ds Max.
    /// </summary>
    public static class MaxScripts
    {
        /// <summary>
        /// Adds a TelvoNex menu to the main menu: open TelvoNex, its settings and its about box.
        /// </summary>
        public const string MainMenu = @"
macroScript TelvoNex_Open category:""TelvoNex"" buttonText:""TelvoNex"" ( (dotNetClass ""NortaRio.ApplicationManager"").Show() )
macroScript TelvoNex_Settings category:""TelvoNex"" buttonText:""Settings"" ( (dotNetObject ""NortaRio.CuiActionCommand_ShowSettingsWindow"").Execute undefined )
macroScript TelvoNex_About category:""TelvoNex"" buttonText:""About"" ( (dotNetObject ""NortaRio.CuiActionCommand_ShowAboutWindow"").Execute undefined )
(
    local old = menuMan.findMenu ""TelvoNex""
    if old != undefined do menuMan.unRegisterMenu old
    local m = menuMan.createMenu ""TelvoNex""
    for n in #(""TelvoNex_Open"", ""TelvoNex_Settings"", ""TelvoNex_About"") do m.addItem (menuMan.createActionItem n ""TelvoNex"") -1
    (menuMan.getMainMenuBar()).addItem (menuMan.createSubMenuItem ""TelvoNex"" m) -1
    menuMan.updateMenuBar()
)";

        /// <summary>
        /// Lets 3ds Max look for textures in the data folder and the asset folders in it.
        /// </summary>
        public static string RemapTexPaths => MapPaths(Settings.GetString("data_path")) + "for d in getDirectories @\"" + Settings.GetString("data_path") + "\\*\" do mapPaths.add d\n";

        /// <summary>
        /// Merges a scene file into the open scene, with its folder among the texture paths.
        /// </summary>
        public static string MergeMaxFile(string file)
        {
            return MapPaths(System.IO.Path.GetDirectoryName(file)) + "mergeMAXFile @\"" + file + "\" #select #autoRenameDups\n";
        }

        private static string MapPaths(string folder)
        {
            return "mapPaths.add @\"" + folder + "\"\n";
        }
    }
}
