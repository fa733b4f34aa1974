/// <summary>
/// Declares lookup, listing, adding and removal by name, with one matching set of operations for
/// FirstEntry and another for SecondEntry.
/// </summary>
internal interface INamedResourceStore
{
    FirstEntry FindFirstByName(string name);

    SecondEntry FindSecondByName(string name);

    IReadOnlyCollection<FirstEntry> ListFirstEntries();

    IReadOnlyCollection<SecondEntry> ListSecondEntries();

    void AddFirstEntry(string name, FirstEntry entry);

    void AddSecondEntry(string name, SecondEntry entry);

    void RemoveFirstEntry(string name);

    void RemoveSecondEntry(string name);
}
