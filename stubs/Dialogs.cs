// Stands in for the IDE host's message dialogs and notifications: each is recorded and printed.
using System;
using System.Collections.Generic;
using CorePlugins.Attributes;

namespace SolbeTec.GUI
{
    public class DialogRecord
    {
        public string Kind, Title, Key;
        public string[] Args;

        public override string ToString() => $"{Kind} dialog: {Key} (title {Title ?? "none"}; {string.Join(", ", Args)})";
    }

    public static class MessageDialog
    {
        public static List<DialogRecord> Shown { get; } = new List<DialogRecord>();

        public static void ShowError(string _key, string _title = null, params string[] _args) => Show("Error", _title, _key, _args);

        public static void ShowWarning(string _title, string _key, params string[] _args) => Show("Warning", _title, _key, _args);

        public static void ShowSuccess(string _title, string _key, params string[] _args) => Show("Success", _title, _key, _args);

        private static void Show(string _kind, string _title, string _key, string[] _args)
        {
            var record = new DialogRecord { Kind = _kind, Title = _title, Key = _key, Args = _args };
            Shown.Add(record);
            Console.WriteLine(record);
        }
    }
}

namespace SolbeTec.User.Notifications
{
    public class Notification
    {
        public string TitleKey, BodyKey, Command;
        public string[] BodyArgs;
        public object[] CommandArgs;

        public override string ToString() => $"Notification: {TitleKey}: {BodyKey} ({string.Join(", ", BodyArgs)}) -> {Command} {string.Join(" ", CommandArgs)}";
    }

    public static class NotificationManager
    {
        public static List<Notification> Notifications { get; } = new List<Notification>();

        public static Notification CreateLocalisedNotification(string _titleKey, string _bodyKey, string[] _bodyArgs, string _command, params object[] _commandArgs)
        {
            return new Notification { TitleKey = _titleKey, BodyKey = _bodyKey, BodyArgs = _bodyArgs, Command = _command, CommandArgs = _commandArgs };
        }

        public static void AddNotification(Notification _notification)
        {
            Notifications.Add(_notification);
            Console.WriteLine(_notification);
        }

        /// <summary>
        /// What the user's click on a notification does: runs its command with its arguments.
        /// </summary>
        public static void Activate(Notification _notification) => PluginManager.RunCommand(_notification.Command, _notification.CommandArgs);
    }
}
