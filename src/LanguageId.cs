/*
 * Holds a language's display name and its identifier as two settable strings.
 */
using Newtonsoft.Json;

namespace PcUninstaller
{
  public class LanguageId
  {
    public string Name { get; set; }
    public string Id { get; set; }
  }
}
