public class StatisticsMenu : Menu
{
  
}
