/// <summary>
/// Inherits all its behavior from Menu, adding no members of its own.
/// </summary>
public class StatisticsMenu : Menu
{
  
}
