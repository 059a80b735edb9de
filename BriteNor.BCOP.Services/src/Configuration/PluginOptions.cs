/*
 * Names the Plugins configuration section and holds its optional enabled and disabled name lists.
 */
namespace BriteNor.BCOP.Services.Configuration
{
  public class PluginOptions
  {
    public const string ConfigurationSectionName = "Plugins";
    public string[]? Enabled { get; set; }

    public string[]? Disabled { get; set; }
  }
}
