// Stand-in for Jötunn's skill manager: a mod's own skill gets its type from its identifier, and every
// player's skills know it from then on.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        public string Identifier = "", Name = "", Description = "";
        public Sprite Icon;
        public float IncreaseStep = 1f;
        public Skills.SkillType UID { get { return (Skills.SkillType)Math.Abs(Identifier.GetStableHashCode()); } }
    }
}

namespace Jotunn.Managers
{
    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();
        private readonly Dictionary<Skills.SkillType, Skills.SkillDef> skills = new Dictionary<Skills.SkillType, Skills.SkillDef>();

        public Skills.SkillType AddSkill(SkillConfig config)
        {
            if (string.IsNullOrEmpty(config.Identifier)) return Skills.SkillType.None;
            skills[config.UID] = new Skills.SkillDef { m_skill = config.UID, m_icon = config.Icon, m_description = config.Description, m_increseStep = config.IncreaseStep };
            return config.UID;
        }
        public Skills.SkillDef GetSkill(string identifier) { return skills.TryGetValue(new SkillConfig { Identifier = identifier }.UID, out Skills.SkillDef def) ? def : null; }
        internal IEnumerable<Skills.SkillDef> Defs { get { return skills.Values; } }
    }
}

public partial class Skills
{
    // Jötunn adds its skills to each player's skills as they wake.
    private void Awake()
    {
        foreach (SkillDef def in Jotunn.Managers.SkillManager.Instance.Defs)
            if (!m_skills.Any(d => d.m_skill == def.m_skill)) m_skills.Add(def);
    }
}
