// Stand-in for RiskOfOptions: the options menu is the list of options added, in order, each over
// its config entry.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> options = new();

        public static void AddOption(BaseOption option)
        {
            options.Add(option);
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class StepSliderConfig
    {
        public float min;
        public float max;
        public float increment;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public readonly ConfigEntryBase entry;

        protected BaseOption(ConfigEntryBase entry)
        {
            this.entry = entry;
        }
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry) : base(configEntry)
        {
        }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry)
        {
        }
    }

    public class StepSliderOption : BaseOption
    {
        public readonly StepSliderConfig config;

        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry)
        {
            this.config = config;
        }

        public float Value
        {
            get => ((ConfigEntry<float>)entry).Value;
            set => ((ConfigEntry<float>)entry).Value = value;
        }
    }
}
