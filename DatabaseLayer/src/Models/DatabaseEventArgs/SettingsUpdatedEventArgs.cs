/*
 * Event arguments that pass one Setting, NewSetting, to handlers.
 */
using System;

namespace DatabaseLayer.Models.DatabaseEventArgs
{
    public class SettingsUpdatedEventArgs:EventArgs
    {
        public Setting NewSetting { get; set; }
    }
}
