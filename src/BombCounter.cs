/*
 * Declares an empty subclass of Counter that adds no fields or methods.
 */
using UnityEngine;

public class BombCounter : Counter
{
}
