namespace HudWorld
{
    // The bottom-right info styles, in the order the panel's chips and the settings name them.
    internal enum HudStyle
    {
        Silver,
        RepoClassic,
        Basic,
    }

    // The level timer's looks.
    internal enum ClockStyle
    {
        Silver,
        RepoClassic,
        Basic,
    }

    // How the upgrade list shows: the game's own window, or the plug-in's own block.
    internal enum UpgradeListStyle
    {
        Native,
        RepoClassic,
    }
}
