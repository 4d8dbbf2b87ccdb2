/*
 * Builds a fresh set of rule instances for one indicator category, in the order they are added.
 */
using System.Collections.Generic;
using App.Analysis;

namespace Krypton.Rules
{
    public static class RuleFactory
    {
        public static List<IRuleBase> CreateAllRules(IndicatorType aType)
        {
            // Costs, a different member from Cost, returns null instead of a list, so callers must
            // handle both null and empty results.
            if (aType == IndicatorType.Costs)
                return null;

            List<IRuleBase> rules = new List<IRuleBase>();
            switch (aType)
            {
                // Each case adds its rules in a fixed order, which is the order callers receive
                // them in.
                case IndicatorType.Manufacturability:
                    rules.Add(new WallThicknessRule());
                    rules.Add(new UndercutsRule());
                    rules.Add(new DraftAngleRule());
                    rules.Add(new WeldLineRule());
                    rules.Add(new SinkMarksRule());
                    rules.Add(new ShortShotRule());
                    rules.Add(new KnifeEdgeRule());
                    break;
                case IndicatorType.Cost:
                    rules.Add(new MouldBaseCostRule());
                    rules.Add(new MaterialCostRule());
                    rules.Add(new ProductionCostRule());
                    break;
                case IndicatorType.Sustainability:
                    rules.Add(new CarbonFootprintRule());
                    rules.Add(new EmbodiedEnergyRule());
                    rules.Add(new RecyclabilityRule());
                    rules.Add(new EmbodiedWaterRule());
                    break;
                // The voxel-based category and any unlisted value fall through to an empty list
                // rather than null.
                case IndicatorType.Manufacturability_VoxelBased:
                    break;
               default:
                    break;
            }
            return rules;
        }
    }
}
