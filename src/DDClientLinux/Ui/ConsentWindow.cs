/*
 * Builds a topmost Accept/Decline box from the request's fields (company, star rating, phone,
 * location, company ID) and counts down once a second from 90. The first of Accept, Decline, the
 * count reaching zero or the window being closed calls Resolve, which sets _resolved, stops the
 * timer and hands the result and the trust tick to the callback; later attempts do nothing.
 * CloseWithoutAnswering sets the same flag without calling the callback, so the owner can withdraw
 * the box silently.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace PriviRen.RC.DDClientLinux.Ui;

/// <summary>The Accept/Decline box shown while the agent is waiting for
/// the customer. <c>resolve</c> runs exactly once, and closing the window
/// without having answered it counts as a Decline.
///
/// <c>result</c> is "accept", "decline" or "timeout".</summary>
sealed class ConsentWindow : Window
{
    /// <summary>
    /// Grey shared by the secondary text lines.
    /// </summary>
    static readonly IBrush Dim = new SolidColorBrush(Color.FromRgb(150, 150, 160));

    readonly Action<string, bool> _resolve;
    readonly TextBlock _countdown;
    /// <summary>
    /// Created only when COMPANYID is non-empty; null means trust is reported as false.
    /// </summary>
    readonly CheckBox? _trust;
    readonly DispatcherTimer _timer;
    bool _resolved;
    /// <summary>
    /// The constant is declared further down; const fields can be used before their declaration.
    /// </summary>
    int _left = initialCountdownSec;

    public ConsentWindow(
        IReadOnlyDictionary<string, string> fields,
        Action<string, bool> resolve,
        WindowIcon? icon)
    {
        _resolve = resolve;

        Title = "IXRORIO Remote — Connection Request";
        Icon = icon;
        Topmost = true;
        CanResize = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        string company = Field(fields, "COMPANY");
        // Chooses both the intro wording and whether the trust tick box appears.
        bool hasCompanyID = Field(fields, "COMPANYID").Length > 0;

        var panel = new StackPanel
        {
            Margin = new Thickness(22),
            MaxWidth = 440,
            Children =
            {
                new TextBlock
                {
                    Text = "Incoming remote control request",
                    FontSize = 18,
                    FontWeight = FontWeight.Bold,
                    Margin = new Thickness(0, 0, 0, 4),
                },
                new TextBlock
                {
                    Text = hasCompanyID
                        ? "The company below is asking to remotely control this computer. Please choose Accept or Decline."
                        : "A technician is asking to remotely control this computer. Please choose Accept or Decline.",
                    Foreground = Dim,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 14),
                },
                new TextBlock
                {
                    Text = company.Length > 0 ? company : "Unknown company",
                    FontSize = 22,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(120, 220, 140)),
                    Margin = new Thickness(0, 0, 0, 2),
                },
            },
        };

        // A missing, non-numeric, zero or negative STARS adds no rating line.
        if (int.TryParse(Field(fields, "STARS"), out int stars) && stars > 0)
        {
            // Caps the stars drawn at 10 while the bracketed number stays raw: STARS "12" shows
            // ten stars and "(12/10)". HALO "1" adds the halo emoji.
            int shown = Math.Clamp(stars, 0, 10);
            panel.Children.Add(new TextBlock
            {
                Text = new string('★', shown)
                    + (Field(fields, "HALO") == "1" ? "  😇" : "") + $"   ({stars}/10)",
                FontSize = 16,
                Foreground = new SolidColorBrush(Color.FromRgb(230, 190, 60)),
                Margin = new Thickness(0, 0, 0, 10),
            });
        }

        // Each line is shown only when its field is non-empty after trimming.
        foreach ((string label, string key) in new[]
        {
            ("Phone", "PHONE"),
            ("Location", "LOCATION"),
        })
        {
            string v = Field(fields, key);
            if (v is { Length: > 0 } )
            {
                panel.Children.Add(new TextBlock
                {
                    Text = $"{label}: {v}",
                    Foreground = Dim,
                    Margin = new Thickness(0, 0, 0, 2),
                });
            }
        }

        if (hasCompanyID)
        {
            _trust = new CheckBox
            {
                Content = "Trust this company — don't ask again",
                Margin = new Thickness(0, 14, 0, 0),
            };
            panel.Children.Add(_trust);
        }

        // Set before the timer starts, so the box opens showing 90s.
        _countdown = new TextBlock { Text = CountdownText(), Foreground = Dim, Margin = new Thickness(0, 14, 0, 12) };
        panel.Children.Add(_countdown);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Children =
            {
                Button("ACCEPT", Color.FromRgb(46, 150, 80), () => Resolve("accept")),
                Button("DECLINE", Color.FromRgb(180, 48, 48), () => Resolve("decline")),
            },
        };
        panel.Children.Add(buttons);

        Content = panel;
        // Passes close: false because the window is already closing; closing it by the window
        // manager counts as a Decline.
        Closing += (_, _) => { if (!_resolved) { Resolve("decline", false); } };

        // A DispatcherTimer ticks on the UI thread, so Tick and the button clicks never run at the
        // same time.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) => Tick());
        _timer.Start();
    }

    const int initialCountdownSec = 90;

    static Button Button(string text, Color colour, Action click)
    {
        var button = new Button
        {
            Content = text,
            Width = 130,
            Height = 40,
            FontWeight = FontWeight.Bold,
            Background = new SolidColorBrush(colour),
            Foreground = Brushes.White,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) => click();
        return button;
    }

    string CountdownText() =>
        $"No response — closing in {_left}s…";

    void Tick()
    {
        // Decrements first: the first tick shows 89s, and the ninetieth reaches 0 and reports
        // "timeout".
        if (--_left <= 0)
        {
            Resolve("timeout");
            return;
        }
        _countdown.Text = CountdownText();
    }

    /// <summary>Ends the countdown and reports the customer's answer — exactly
    /// once. Event handlers must call it rather than <c>Close()</c> themselves:
    /// that would come back in through <c>Closing</c>.</summary>
    void Resolve(string result, bool close = true)
    {
        // Makes every answer after the first a no-op.
        if (_resolved)
        {
            return;
        }
        _resolved = true;
        _timer.Stop();
        // IsChecked is nullable; with no tick box or an unticked one this passes false.
        _resolve(result, _trust?.IsChecked == true);
        if (close)
        {
            // Close raises Closing, but _resolved is already set, so that handler sends nothing
            // more.
            Close();
        }
    }

    /// <summary>Closes the box without reporting an answer.</summary>
    public void CloseWithoutAnswering()
    {
        // Set before Close so the Closing handler does not report a Decline.
        _resolved = true;
        _timer.Stop();
        Close();
    }

    /// <summary>
    /// A missing key gives an empty string, and values are trimmed, so a whitespace-only field
    /// counts as empty.
    /// </summary>
    static string Field(IReadOnlyDictionary<string, string> f, string k)
    {
        if (!f.TryGetValue(k, out string? v))
        {
            return "";
        }
        return v.Trim();
    }
}
