/*
 * Abstract record that declares no members of its own.
 */
namespace Model;

internal abstract record ModelBase;
