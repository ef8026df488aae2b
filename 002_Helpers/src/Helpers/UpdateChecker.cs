/*
 * Lists the three outcomes an update check can report.
 */
namespace Secure_Web_Browser.Helpers {
  public enum UpdateResult {
    NoUpdate,
    UpdatedLive,
    UpdatedRestartNeeded
  }
}
