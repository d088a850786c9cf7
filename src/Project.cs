/*
 * Immutable project identity, compared by value on Id and Name.
 */
namespace ZalvaRel;

public record Project(int Id, string Name);
