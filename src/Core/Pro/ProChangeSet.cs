/*
 * Collects the convar and video settings to apply, plus notes and warnings for the user; both
 * setting dictionaries ignore key case, so keys differing only in case overwrite each other.
 */
using System;
using System.Collections.Generic;
using Cfg730.Core.Config;

namespace Cfg730.Core.Pro
{
    public sealed class ProChangeSet
    {
        public Dictionary<string, string> Convars { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Video { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // 写进游戏也读不出来、但选手需要自己手动做的事（分辨率是最典型的一项）。
        public List<string> Notes { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
    }
}
