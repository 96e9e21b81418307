/*
 * Lists the top-level music genres as enum members numbered from zero in declaration order.
 */
namespace Tortarix.Genre.Model;

public enum MainGenre
{
    /// <summary>
    /// Rock is zero, so inserting or reordering members changes the number of every later member.
    /// </summary>
    Rock,
    Pop,
    HipHop,
    House,
    Techno,
    DnB,
    Trance,
    Dubstep,
    Jazz,
    Blues,
    Classical,
    Cinematic,
    RAndB,
    Country,
    Metal,
    Reggae,
    Latin,
    Reggaeton,
    Folk,
    Funk,
    Punk,
    Ambient,
    Afrobeats,
    Dance,
    Soul,
    Gospel,
    World
}
