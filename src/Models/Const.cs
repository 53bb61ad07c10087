/*
 * Holds one shared constant string for use across the models.
 */
namespace R4180LkUpdateWzd.Models {
    static class Const {
        public const string VerNone = "-----";
    }
}
