/*
 * Extends RoutedUICommand with hint and help text, a parameter, an image path and an optional
 * alternate key gesture. Register scans the element's own type for public static Command fields,
 * names each command after its field and binds it to private static handlers on that type, which
 * are found by the naming scheme "<field>_Executed", "_CanExecute", "_PreviewCanExecute" and
 * "_PreviewExecuted". Commands built with an alternate gesture also get a KeyDown handler on the
 * element, which matches the keys itself and runs the command through DoExecute, so CanExecute is
 * checked first.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Wpf = System.Windows;

namespace Torrerix.WPF.Commands
{
    public class Command : RoutedUICommand
    {
        public string HintText;
        public string HelpText;
        public object Parameter;

        #region "_Statics "
        /// <summary>
        /// Finds the generic Register overload and closes it over aLoadInto.GetType(), so the
        /// fields of the real window or control class are scanned rather than those of UIElement;
        /// Single() throws if there is more than one generic Register.
        /// </summary>
        public static void Register(UIElement aLoadInto)
        {//- a bit dirty, but we have to use the most-descendant type explicitly to find the proper static fields:
            typeof(Command)
              .GetMethods(BindingFlags.Static | BindingFlags.Public)
              .Where((q) => (q.Name == nameof(Register) && q.IsGenericMethod))
              .Single()
              .MakeGenericMethod(aLoadInto.GetType())
              .Invoke(null, new object[] { aLoadInto });
        }

        /// <summary>
        /// TSrc is both the typed sender and the type that GetDelegate searches, because
        /// GetDelegate reads it back from the delegate's first generic argument.
        /// </summary>
        public delegate void ExecutedDelegate<TSender>(TSender aSender, ExecutedRoutedEventArgs aArgs);
        public delegate void CanExecuteDelegate<TSender>(TSender aSender, CanExecuteRoutedEventArgs aArgs);
        public static void Register<TSrc>(UIElement aLoadInto)
        {
            // Without FlattenHierarchy, static fields declared on base classes are not found; a
            // field declared as RoutedCommand is skipped even if it holds a Command.
            foreach (FieldInfo xField in typeof(TSrc).GetFields(BindingFlags.Static | BindingFlags.Public).Where((q) => ((q.FieldType == typeof(Command)) || q.FieldType.IsSubclassOf(typeof(Command)))))
            {
                Command xCmd = (Command) xField.GetValue(null);
                string xCmdName = xField.Name;
                // The field name becomes the command's Name and, unless an image was already set,
                // decides the default image path.
                xCmd.SetName(xCmdName);
                // If this command is already bound more than once on the element, SingleOrDefault
                // throws.
                if (aLoadInto.CommandBindings.OfType<CommandBinding>().SingleOrDefault((q) => (q.Command == xCmd)) == null) //- because in XAML designer 'Register' can be called several times, particularly when editor receives focus from code editor
                {
                    // For a field named Save this looks for Save_Executed; if it is missing, no
                    // binding is added and the other three handlers are not looked up.
                    ExecutedDelegate<TSrc> xExecutedDelegate = GetDelegate<ExecutedDelegate<TSrc>>(xCmdName + "_Executed");
                    if (xExecutedDelegate != null)
                    {
                        CommandBinding xBinding = new CommandBinding(xCmd);
                        // The sender is the element that owns the binding, which is aLoadInto, so
                        // the cast matches TSrc when Register is called through the non-generic
                        // overload.
                        xBinding.Executed += (aSender, aArgs) => xExecutedDelegate((TSrc) aSender, aArgs);
                        CanExecuteDelegate<TSrc> xPreviewCanExecuteDelegate = GetDelegate< CanExecuteDelegate<TSrc>>(xCmdName + "_PreviewCanExecute");
                        if (xPreviewCanExecuteDelegate != null)
                        {
                            xBinding.PreviewCanExecute += (aSender, aArgs) => xPreviewCanExecuteDelegate((TSrc) aSender, aArgs);
                        }
                        CanExecuteDelegate<TSrc> xCanExecuteDelegate = GetDelegate<CanExecuteDelegate<TSrc>>(xCmdName + "_CanExecute");
                        if (xCanExecuteDelegate != null)
                        {
                            xBinding.CanExecute += (aSender, aArgs) => xCanExecuteDelegate((TSrc)aSender, aArgs);
                        }
                        ExecutedDelegate<TSrc> xPreviewExecutedDelegate = GetDelegate<ExecutedDelegate<TSrc>>(xCmdName + "_PreviewExecuted");
                        if (xPreviewExecutedDelegate != null)
                        {
                            xBinding.PreviewExecuted += (aSender, aArgs) => xPreviewExecutedDelegate((TSrc)aSender, aArgs);
                        }
                        aLoadInto.CommandBindings.Add(xBinding);
                    }

                    // A separate KeyDown handler is added for each command with an alternate
                    // gesture, but each one walks every binding; a command only reacts if it also
                    // got a binding, that is, if it has an _Executed handler.
                    if (
                      (xCmd.AltGestureModifiers != ModifierKeys.None) ||
                      (xCmd.AltGestureKey != Key.None)
                    )
                        aLoadInto.KeyDown += (aSender, aArgs) =>
                        {
                            UIElement utarget = (UIElement)aSender;
                            foreach (CommandBinding xCmdBinding in utarget.CommandBindings)
                            {
                                if (xCmdBinding.Command is Command)
                                {
                                    Command xInst = (Command)xCmdBinding.Command;
                                    if (
                                      (xInst.AltGestureModifiers != ModifierKeys.None) ||
                                      (xInst.AltGestureKey != Key.None)
                                    )
                                    {
                                        // Modifiers must match exactly, so Ctrl+Shift does not
                                        // fire a gesture declared as Ctrl. While Alt is held the
                                        // key comes as Key.System, with the real one in SystemKey.
                                        if (
                                          (Keyboard.Modifiers == xInst.AltGestureModifiers)
                                          && (aArgs.Key == Key.System ? aArgs.SystemKey : aArgs.Key) == xInst.AltGestureKey
                                        )
                                        {
                                            // Handled is set and the loop stops even when
                                            // CanExecute refuses. Later handlers attached with +=
                                            // then skip the event, so one key press runs at most
                                            // one command.
                                            xInst.DoExecute(utarget);
                                            aArgs.Handled = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        };
                }
            }
        }
        private static TDelegate GetDelegate<TDelegate>(string aMethodName)
        {
            // Only non-public static methods declared directly on TSrc are found; CreateDelegate
            // throws if the signature does not match the delegate.
            MethodInfo xMethod = typeof(TDelegate).GetGenericArguments()[0].GetMethod(aMethodName, BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Static);
            if (xMethod == null)
                return default(TDelegate);
            return (TDelegate)(object)Delegate.CreateDelegate(typeof(TDelegate), xMethod);
        }
        #endregion

        #region "_Image "
        //assumption: Images/Commands/[ownertype]/[cmdname].png
        protected string mImageSource = null;
        /// <summary>
        /// Setting the path raises ImageSourceChanged on every assignment, even when the value is
        /// the same.
        /// </summary>
        public string ImageSource
        {
            get { return mImageSource; }
            set
            {
                mImageSource = value;
                if (ImageSourceChanged != null)
                    ImageSourceChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler<EventArgs> ImageSourceChanged;
        #endregion
        /// <summary>
        /// Both stay None for commands built with the InputGestureCollection constructor, which
        /// turns off the KeyDown matching in Register.
        /// </summary>
        public readonly ModifierKeys AltGestureModifiers;
        public readonly Key AltGestureKey;

        /// <summary>
        /// The name given to the base constructor is overwritten by SetName during Register.
        /// </summary>
        public Command(
          string aText,
          Type aOwnerType,
          InputGestureCollection aInputGestures
        ) : base(aText, "Dummy", aOwnerType, aInputGestures)
        {
            //-NOP
        }

        /// <summary>
        /// No InputGestures are registered here; the keys are matched by the KeyDown handler that
        /// Register adds.
        /// </summary>
        public Command(
          string aText,
          Type aOwnerType,
          ModifierKeys aAltModifierKeys,
          Key aAltKey
        ) : base(aText, "Dummy", aOwnerType, null)
        {
            this.AltGestureModifiers = aAltModifierKeys;
            this.AltGestureKey = aAltKey;
        }

        public void SetImage(string aValue)
        {
            string xAppName = this.OwnerType.Assembly.GetName().Name;
            ImageSource = string.Format("pack://application:,,,/{0};component/{1}", xAppName, aValue);
        }

        public void SetName(string aName)
        {
            // RoutedCommand.Name is read-only, so its private _name field is written; the call
            // throws if that field is not found.
            FieldInfo xNameField = typeof(RoutedCommand).GetField("_name", BindingFlags.Instance | BindingFlags.GetField | BindingFlags.NonPublic);
            if (xNameField == null)
                throw new Exception("Cannot find RoutedCommand._name");
            xNameField.SetValue(this, aName);
            if (this.ImageSource == null)
            {
                // Underscores in the command name become subfolders: owner MainWindow with command
                // File_Open gives Images/Commands/MainWindow/File/Open.png.
                string xSubfolderName = this.OwnerType.Name.Replace('.', '/');
                SetImage("Images/Commands/" + xSubfolderName + "/" + aName.Replace('_', '/') + ".png");
            }
        }

        //Executes only if allowed (returns true-> allowed/executed, false-> NOT allowed)-------------------------
        public bool DoExecute(IInputElement aParam)
        {
            // The element is passed both as the command parameter and as the target.
            return this.DoExecute(aParam, aParam);
        }
        public bool DoExecute(Object aParam, IInputElement aTarget)
        {
            // Returns the CanExecute result, so false means the command did not run.
            bool xResult = this.CanExecute(aParam, aTarget);
            if (xResult)
                this.Execute(aParam, aTarget);
            return xResult;
        }
    }
}
