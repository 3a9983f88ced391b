/*
 * Builds a Command from named, optional arguments: Init chooses between a normal KeyGesture and
 * the alternate gesture handling. The write-only properties pass their values on to that Command,
 * and the implicit conversion lets a Creator be assigned straight to a static Command field, where
 * Register finds it.
 */
using System;
using System.Linq.Expressions;

using System.Windows;
using System.Windows.Input;

namespace Torrerix.WPF.Commands
{
    public class Creator
    {
        public Command Command { get; protected set; }

        public string HintText
        {
            set { this.Command.HintText = value; }
        }
        public string HelpText
        {
            set { this.Command.HelpText = value; }
        }
        public object Parameter
        {
            set { this.Command.Parameter = value; }
        }
        public string Image
        {
            set { this.Command.SetImage(value); }
        }
        protected void Init(
          Type aOwner,
          string aText,
          ModifierKeys aModifierKeys = ModifierKeys.None,
          Key aKey = Key.None,
          bool aAltGestureHandling = false
        )
        {
            // A null owner falls back to Command, which decides the assembly in the pack URI and
            // the default image subfolder Images/Commands/Command.
            if (aOwner == null)
                aOwner = typeof(Command);

            if (aAltGestureHandling)
            { //- <- moved to Command.Register
                // With aAltGestureHandling set but both keys None, Register adds no KeyDown
                // handler, so the command has no gesture.
                this.Command = new Command(aText, aOwner, aModifierKeys, aKey);
                return;
            }

            InputGestureCollection xGestures = null;
            // For example, Control with S gives one KeyGesture for Ctrl+S; with None and None the
            // command gets no gestures.
            if ((aModifierKeys != ModifierKeys.None) || (aKey != Key.None))
            {
                KeyGesture xKg = new KeyGesture(aKey, aModifierKeys);
                xGestures = new InputGestureCollection() { xKg };
            }
            this.Command = new Command(aText, aOwner, xGestures);
        }

        public Creator(
          Type aOwner,
          string aText,
          ModifierKeys aModifierKeys = ModifierKeys.None,
          Key aKey = Key.None,
          bool aAltGestureHandling = false
        )
        {
            this.Init(aOwner, aText, aModifierKeys, aKey, aAltGestureHandling);
        }

        //- cast to RoutedUICommand
        public static implicit operator Command(Creator aSrc)
        { //- cast to RoutedUICommand
            // A null Creator throws NullReferenceException here.
            return aSrc.Command;
        }
    }
}
