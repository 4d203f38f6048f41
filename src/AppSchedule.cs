using System;
using System.Collections.Generic;
using System.Linq;

/**
 * The construction schedule of a project for the 4D simulation: its tasks and the products they build.
 * schedule.bin holds the XML of this class.
 */
[Serializable]
public class AppSchedule
{
    public List<AppTask> Tasks { get; set; } = new List<AppTask>();

    private Dictionary<int, List<AppTask>> productTasks = new Dictionary<int, List<AppTask>>();

    /**
     * Rebuilds the table of the tasks of each product.
     */
    public void ReloadCache()
    {
        productTasks.Clear();
        foreach (AppTask task in Tasks)
        {
            foreach (int productID in task.Products)
            {
                if (!productTasks.ContainsKey(productID))
                    productTasks.Add(productID, new List<AppTask>());
                productTasks[productID].Add(task);
            }
        }
    }

    /**
     * Returns the state of a product at a date: a product of no task is visible, one with a task running that day is
     * in progress, one whose tasks have all ended is visible, else it is not built yet.
     */
    public SimulationStatus GetProductStatus(int productID, DateTime date)
    {
        List<AppTask> tasks;
        if (!productTasks.TryGetValue(productID, out tasks))
            return SimulationStatus.Visible;
        if (tasks.Any(task => runsOn(task, date)))
            return SimulationStatus.InProgress;
        if (tasks.All(task => task.End.Date < date.Date))
            return SimulationStatus.Visible;
        return SimulationStatus.Hidden;
    }

    public DateTime GetFirstDate()
    {
        return Tasks.Count == 0 ? DateTime.Now.Date : Tasks.Min(task => task.Start).Date;
    }

    public DateTime GetLastDate()
    {
        return Tasks.Count == 0 ? DateTime.Now.Date : Tasks.Max(task => task.End).Date;
    }

    /**
     * Returns the tasks running at a date.
     */
    public List<AppTask> GetActiveTasks(DateTime date)
    {
        return Tasks.Where(task => runsOn(task, date)).ToList();
    }

    private static bool runsOn(AppTask task, DateTime date)
    {
        return task.Start.Date <= date.Date && date.Date <= task.End.Date;
    }
}
