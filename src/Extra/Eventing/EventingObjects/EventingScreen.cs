namespace IXVEVO.PdsmqManaged.Extra.Eventing.EventingObjects
{
    /// <summary>A screen of the app, named in "App.Displayed" events.</summary>
    public class EventingScreen
    {
        /// <summary>Creates the screen <paramref name="name"/>.</summary>
        public EventingScreen(string name)
        {
            Name = name;
        }

        /// <summary>The screen's name.</summary>
        public string Name { get; private set; }
    }
}
