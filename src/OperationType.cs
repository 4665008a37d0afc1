/*
 * The two kinds of change a notification reports: create or update.
 */
namespace MinoTia.EVS.CTSEventing
{
    public enum OperationType { create, update }
}
