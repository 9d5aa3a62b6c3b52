/*
 * Holds a character's role, talent budget, class experience and twenty node ranks. It applies one
 * request at a time, and each request is checked against these rules before anything changes. The
 * state is stored as a comma list: Encode always writes 23 fields (role, budget, twenty ranks,
 * experience). Decode also accepts shorter layouts and rejects any state that breaks the rank,
 * unlock or point rules.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Dalnetra
{
    // Two currencies:
    //   - Experience, earned by training the class's skills and capped at
    //     level XI.
    //   - Budget, the talent points earned. It is kept in the character's own
    //     file and never lowered there.
    // Each level above the first adds one talent point to the budget.
    internal sealed class Progression
    {
        public const int MaxRank = 3;
        public const int InitialPoints = 3;

        /// <summary>
        /// Decode rejects a stored budget above this value or below InitialPoints.
        /// </summary>
        public const int MaxBudget = 10;

        public const int MaxLevel = 11;
        /// <summary>
        /// A practice branch is this value plus the skill's enum value.
        /// </summary>
        public const int PracticeBranch = 1000;

        public int Role;
        public int Budget = InitialPoints;
        public int Experience;
        /// <summary>
        /// Nodes form five rows of four arms, with node = row * 4 + arm.
        /// </summary>
        public readonly int[] Ranks = new int[20];

        /// <summary>
        /// For example, budget 3, level 3 and ranks summing to 4 leave 3 + 3 - 1 - 4 = 1 point.
        /// </summary>
        public int Available => Budget + Level - 1 - Ranks.Sum();

        // 0, 20, 50, 90, 140, ... Each level costs more than the last.
        public static int Threshold(int level) => 5 * (level - 1) * (level + 2);

        /// <summary>
        /// Threshold(MaxLevel) is 650. Experience 95 passes Threshold(4) = 90 but not Threshold(5)
        /// = 140, so the level is 4.
        /// </summary>
        public int Level
        {
            get
            {
                var level = 1;
                while (level < MaxLevel && Experience >= Threshold(level + 1)) level++;
                return level;
            }
        }

        // Which skills train each class.
        public static bool TrainsClass(int role, Skills.SkillType skill)
        {
            // Role 0 and any unknown role train nothing, so practice needs a chosen role.
            switch (role)
            {
                case 1:
                    return skill == Skills.SkillType.Swords
                        || skill == Skills.SkillType.Blocking
                        || skill == Skills.SkillType.Clubs
                        || skill == Skills.SkillType.Polearms;
                case 2:
                    return skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;
                case 3:
                    return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
                case 4:
                    return skill == Skills.SkillType.Knives || skill == Skills.SkillType.Sneak;
            }
            return false;
        }

        // Branch -1 picks a role (1..4) once. Practice branches are 1000 + skill,
        // target being the current experience. Any other branch buys the next
        // rank of that node.
        public void Apply(int branch, int target)
        {
            // Requiring the target to equal the current experience makes a repeated or stale
            // request a no-op. Each accepted request adds 2, capped at 650.
            if (branch >= PracticeBranch && target == Experience
                && TrainsClass(Role, (Skills.SkillType)(branch - PracticeBranch)))
                Experience = Math.Min(Threshold(MaxLevel), Experience + 2);
            if (branch == -1 && Role == 0 && target >= 1 && target <= 4) Role = target;
            // The target must be exactly one above the current rank, so replaying the same
            // purchase changes nothing.
            if (branch >= 0 && branch < Ranks.Length && CanBuy(branch)
                && target == Ranks[branch] + 1 && target <= MaxRank) Ranks[branch] = target;
        }

        /// <summary>
        /// Nodes 0 to 11 take up to three ranks, and nodes 12 to 19 take one.
        /// </summary>
        public static int Limit(int node) => node < 12 ? MaxRank : 1;

        // The first row is open; each later node needs a rank in the node above
        // it, and the fourth row needs either of the two nodes above it.
        public bool Unlocked(int node)
        {
            // In code, both rows two and three hang off the first-row node of their arm. Row four
            // needs either of them, and row five needs row four. For example, node 13 (arm 1)
            // needs rank in node 5 or node 9.
            if (node < 4) return true;
            var arm = node % 4;
            if (node >= 16) return Ranks[12 + arm] > 0;
            if (node >= 12) return Ranks[4 + arm] > 0 || Ranks[8 + arm] > 0;
            return Ranks[arm] > 0;
        }

        public bool CanBuy(int node)
        {
            return Role != 0 && Available > 0 && Ranks[node] < Limit(node) && Unlocked(node);
        }

        public string Encode()
        {
            return string.Join(",", new[] { Role, Budget }.Concat(Ranks).Concat(new[] { Experience }));
        }

        public static Progression Decode(string encoded)
        {
            var fields = encoded.Split(',');
            // Accepted layouts are 6 fields (4 ranks), 18 (16 ranks), 19 (16 ranks plus
            // experience) and 23 (20 ranks plus experience). Ranks not present stay 0.
            if (fields.Length != 6 && fields.Length != 18 && fields.Length != 19 && fields.Length != 23)
                throw new InvalidDataException("Ficha incompleta.");
            // NumberStyles.None accepts digits only, with no sign or spaces, and anything else
            // throws FormatException rather than InvalidDataException.
            var n = Array.ConvertAll(fields, s => int.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture));
            var model = new Progression { Role = n[0], Budget = n[1] };
            if (model.Role < 0 || model.Role > 4 || model.Budget < InitialPoints || model.Budget > MaxBudget)
                throw new InvalidDataException("Classe ou orçamento inválido.");
            var hasExperience = n.Length == 19 || n.Length == 23;
            if (hasExperience) model.Experience = n[n.Length - 1];
            if (model.Experience < 0 || model.Experience > Threshold(MaxLevel)
                || (model.Role == 0 && model.Experience != 0))
                throw new InvalidDataException("Experiência de classe inválida.");
            // The copy length drops role, budget and, when present, experience.
            Array.Copy(n, 2, model.Ranks, 0, n.Length - (hasExperience ? 3 : 2));
            for (var node = 0; node < model.Ranks.Length; node++)
                if (model.Ranks[node] > Limit(node)
                    || (model.Ranks[node] > 0 && !model.Unlocked(node)))
                    throw new InvalidDataException("Caminho de talento inválido.");
            // A character without a role must have spent nothing, which the Available equality
            // checks given that its experience is already 0.
            if (Array.Exists(model.Ranks, rank => rank < 0 || rank > MaxRank)
                || model.Available < 0 || (model.Role == 0 && model.Available != model.Budget))
                throw new InvalidDataException("Distribuição de pontos inválida.");
            return model;
        }
    }
}
