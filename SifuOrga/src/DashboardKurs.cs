/*
 * Dashboard course entry with name, time, day and trainers; both lists start non-null, and only
 * AktiveTrainer, an ObservableCollection, tells bound WPF controls when items are added or
 * removed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SifuOrga
{
    public class DashboardKurs
    {
        public int KursId { get; set; }
        public string Name { get; set; } = "";
        public string Zeit { get; set; } = "";
        public string Trainer { get; set; } = "";
        public string Tag { get; set; } = "";
        public List<TrainerItem> TrainerListe { get; set; } = new List<TrainerItem>();
        public ObservableCollection<TrainerItem> AktiveTrainer { get; set; } = new ObservableCollection<TrainerItem>();

    }
}
