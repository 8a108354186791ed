/*
 * Declares a read-only row: one item and three text fields.
 */
namespace Dorroren.WinUI;
/// <summary>
/// The out modifier lets a row of a derived item serve where a row of its base type is expected.
/// </summary>
internal interface IRollbackRow<out TItem>
{
    TItem Item { get; }
    string Id { get; }
    string Name { get; }
    string Captured { get; }
}
