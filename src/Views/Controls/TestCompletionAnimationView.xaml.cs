/*
 * Runs a looping, timer-driven scene in which a randomly chosen aircraft image rises into view,
 * sways near the upper-middle of the control, climbs off the top and is replaced, while clouds
 * drift downward behind it. Every 16 ms tick advances a shared time counter and then updates the
 * aircraft, the clouds and the storm logic, in that order. While the aircraft is holding position,
 * a rare random roll can start a thunderstorm. The storm adds clouds, rain lines, lightning
 * flashes, turbulence and a darker background, and it ends after a fixed number of wall-clock
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Color = Windows.UI.Color;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

namespace QuadeLia.Views.Controls;

public sealed partial class TestCompletionAnimationView : UserControl
{
    /// <summary>
    /// Counts are numbers of elements; speeds are pixels or fractions per tick; the storm and
    /// lightning durations are seconds.
    /// </summary>
    private const int CloudCount = 32;
    private const double AircraftSwayAmplitude = 0.13;
    private const double AircraftSwaySpeed = 0.8;
    private const double AircraftVerticalSpeed = 0.04;
    private const double AircraftMinRise = 1.5;
    private const double AircraftRotationMax = 2.0;
    private const double AircraftExitSpeed = 8.0;
    private const int ResetIntervalSeconds = 5;
    private const double ThunderstormProbability = 0.15;
    private const double ThunderstormDuration = 15.0;
    private const double LightningFlashDuration = 0.15;
    private const int StormCloudCount = 45;
    private const int RainDensity = 150;
    private const double RainSpeedMultiplier = 2.0;
    private const double TurbulenceIntensity = 1.5;
    /// <summary>
    /// These are used as cumulative thresholds on one roll in GenerateCloud: a roll below 0.04
    /// gives Story, below 0.09 gives Cirrus, and anything else gives Cumulus.
    /// </summary>
    private const double StoryCloudProbability = 0.04;
    private const double CirrusCloudProbability = 0.05;
    private const double CirrusCloudSpeedMultiplier = 0.7;

    private readonly DispatcherTimer animationTimer;
    private readonly List<string> aircraftImages = new()
    {
        "fa-18f_fullastb_transition_image",
        "e_2_fullastb_transition_image",
        "mh_60r_fullastb_transition_image",
        "t-6b_fullastb_transition_image",
        "t_45_fullastb_transition_image",
        "f_35c_fullastb_transition_image"
    };

    private readonly List<Cloud> clouds = new();
    private readonly List<Raindrop> raindrops = new();
    
    private double currentTime = 0;
    private double aircraftY;
    private double aircraftX;
    private string selectedAircraft = string.Empty;
    /// <summary>
    /// Cycles Entering to Centered to Exiting, and ResetAircraft returns it to Entering.
    /// </summary>
    private AircraftState aircraftState = AircraftState.Entering;
    private StormState stormState = StormState.Inactive;
    private DateTime? stormStartTime = null;
    /// <summary>
    /// Lightning timing uses wall-clock time, while the aircraft and clouds advance by a fixed step
    /// per tick.
    /// </summary>
    private DateTime lastLightningTime = DateTime.Now;
    /// <summary>
    /// The first flash waits 2 to 5 seconds. Later flashes use 1 to 5 seconds and are drawn from
    /// the shared random field.
    /// </summary>
    private TimeSpan nextLightningDelay = TimeSpan.FromSeconds(new Random().NextDouble() * 3 + 2);
    /// <summary>
    /// Added to the aircraft's translation. UpdateStormLogic sets it only while a storm is active,
    /// and EndStorm resets it to zero.
    /// </summary>
    private Point turbulenceOffset = new Point(0, 0);
    /// <summary>
    /// This default is replaced by the real size in UserControl_Loaded before the first frame is
    /// laid out.
    /// </summary>
    private Size currentSize = new Size(800, 600);
    
    private readonly Random random = new();

    public TestCompletionAnimationView()
    {
        this.InitializeComponent();
        
        animationTimer = new DispatcherTimer();
        // The callback interval is roughly 60 frames per second, and AnimationTimer_Tick assumes
        // each tick lasts exactly 0.016 s.
        animationTimer.Interval = TimeSpan.FromMilliseconds(16);
        animationTimer.Tick += AnimationTimer_Tick;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The size is read before SetupInitialState because cloud positions and the aircraft's
        // start height are derived from it.
        currentSize = new Size(this.ActualWidth, this.ActualHeight);
        SetupInitialState();
        
        if (animationTimer != null && !animationTimer.IsEnabled)
        {
            animationTimer.Start();
        }
        
        // SizeChanged is subscribed here and removed in Unloaded, so a control that is loaded
        // again does not receive duplicate size callbacks.
        this.SizeChanged += TestCompletionAnimationView_SizeChanged;
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        if (animationTimer != null && animationTimer.IsEnabled)
        {
            animationTimer.Stop();
        }
        this.SizeChanged -= TestCompletionAnimationView_SizeChanged;
    }

    private void TestCompletionAnimationView_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        try
        {
            double oldWidth = currentSize.Width;
            currentSize = e.NewSize;
            
            if (MainAircraft.Visibility == Visibility.Visible)
            {
                MainAircraft.Width = currentSize.Width * 0.2;
            }
            
            // Changes of 1 px or less are ignored, and an old width of zero is skipped to avoid
            // dividing by zero.
            if (oldWidth > 0 && Math.Abs(oldWidth - currentSize.Width) > 1)
            {
                // Clouds keep their relative horizontal place: going from 800 to 1200 px gives a
                // ratio of 1.5, so a cloud at X 400 moves to 600. Y is not rescaled.
                double widthRatio = currentSize.Width / oldWidth;
                
                foreach (var cloud in clouds)
                {
                    cloud.X *= widthRatio;
                    
                    if (cloud.UIElement != null)
                    {
                        Canvas.SetLeft(cloud.UIElement, cloud.X);
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private void AnimationTimer_Tick(object? sender, object e)
    {
        // Scene time grows by a fixed step per tick, so a slow or delayed tick slows the motion
        // rather than skipping ahead.
        currentTime += 0.016;

        UpdateAircraft();
        UpdateClouds();
        UpdateStormLogic();
        
        // Rain only moves during a storm; the rain lines themselves are created by StartStorm.
        if (stormState == StormState.Active)
        {
            UpdateWeatherEffects();
        }
    }

    private void SetupInitialState()
    {
        // Both the model list and the canvas children are cleared, so reloading does not stack a
        // second set of clouds.
        clouds.Clear();
        CloudsLayer.Children.Clear();
        
        for (int i = 0; i < CloudCount; i++)
        {
            var cloud = GenerateCloud(i, false);
            clouds.Add(cloud);
            AddCloudToUI(cloud);
        }
        
        selectedAircraft = aircraftImages[random.Next(aircraftImages.Count)];
        // The aircraft starts 20% of the height below the bottom edge, for example at Y 720 when
        // the height is 600.
        aircraftY = currentSize.Height + (currentSize.Height * 0.2);
        aircraftX = 0;
        currentTime = 0;
        aircraftState = AircraftState.Entering;
        
        LoadAircraftImage();
    }

    private void LoadAircraftImage()
    {
        try
        {
            // The image file is chosen by the selected name. A failure while building the source
            // hides the aircraft, and UpdateAircraft then skips it.
            var imageUri = new Uri($"ms-appx:///Assets/FullASTBTransitionAircraft/{selectedAircraft}.png");
            MainAircraft.Source = new BitmapImage(imageUri);
            MainAircraft.Width = currentSize.Width * 0.2;
            MainAircraft.Visibility = Visibility.Visible;
        }
        catch (Exception)
        {
            MainAircraft.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateAircraft()
    {
        if (MainAircraft.Visibility == Visibility.Collapsed) return;

        // This is the vertical centre the aircraft settles at, 228 px for a height of 600.
        double targetY = currentSize.Height * 0.38;
        
        switch (aircraftState)
        {
            case AircraftState.Entering:
                if (aircraftY > targetY)
                {
                    // The climb eases in as the aircraft nears the target. From 720 toward 228 the
                    // first step is (720 - 228) * 0.04 = 19.68 px. Once the gap is under 37.5 px,
                    // the 1.5 px minimum takes over, so the aircraft still reaches the target.
                    double rise = Math.Max((aircraftY - targetY) * AircraftVerticalSpeed, AircraftMinRise);
                    aircraftY -= rise;
                }
                else
                {
                    aircraftY = targetY;
                    aircraftState = AircraftState.Centered;
                }
                break;
                
            case AircraftState.Centered:
                // All three conditions must hold on the same tick. At currentTime 10.0, for
                // example, 10 % 5 is 0 and 600 % 120 is 0, so the aircraft starts exiting. Because
                // time grows in 0.016 steps, the exact ticks that satisfy this depend on how the
                // sums round.
                if ((int)currentTime % ResetIntervalSeconds == 0 && 
                    (int)(currentTime * 60) % 120 == 0 && 
                    currentTime > 1.0)
                {
                    aircraftState = AircraftState.Exiting;
                }
                break;
                
            case AircraftState.Exiting:
                aircraftY -= AircraftExitSpeed;
                // The aircraft is reset once it is 150 px above the top edge.
                if (aircraftY < -150)
                {
                    ResetAircraft();
                }
                break;
        }
        
        // Sway and rotation share one sine phase, so the aircraft tilts in step with its drift.
        // With a width of 800, X ranges over about ±104 px and rotation over ±2 degrees.
        aircraftX = Math.Sin(currentTime * AircraftSwaySpeed) * currentSize.Width * AircraftSwayAmplitude;
        double rotation = Math.Sin(currentTime * AircraftSwaySpeed) * AircraftRotationMax;
        
        // Position is applied only when the RenderTransform is a CompositeTransform; otherwise the
        // state still advances but nothing moves.
        var transform = MainAircraft.RenderTransform as CompositeTransform;
        if (transform != null)
        {
            // Canvas.Left centres the image horizontally. The sway is then added as a translation,
            // and subtracting half the height makes aircraftY the image's vertical centre.
            Canvas.SetLeft(MainAircraft, (currentSize.Width - MainAircraft.ActualWidth) / 2);
            transform.TranslateX = aircraftX + turbulenceOffset.X;
            transform.TranslateY = aircraftY - (MainAircraft.ActualHeight / 2) + turbulenceOffset.Y;
            transform.Rotation = rotation;
        }
    }

    private void ResetAircraft()
    {
        aircraftY = currentSize.Height + (currentSize.Height * 0.2);
        selectedAircraft = aircraftImages[random.Next(aircraftImages.Count)];
        aircraftState = AircraftState.Entering;
        LoadAircraftImage();
    }

    private void UpdateStormLogic()
    {
        if (aircraftState == AircraftState.Centered && stormState == StormState.Inactive)
        {
            // A storm can start only while the aircraft is centred. At this per-tick chance it
            // takes about 2000 centred ticks on average.
            const double checkProbabilityPerTick = 0.0005; 
            if (random.NextDouble() < checkProbabilityPerTick) 
            {
                StartStorm();
            }
        }

        if (stormState == StormState.Active && stormStartTime.HasValue)
        {
            // The storm's length is measured in wall-clock seconds from StartStorm.
            if ((DateTime.Now - stormStartTime.Value).TotalSeconds > ThunderstormDuration)
            {
                EndStorm();
            }

            turbulenceOffset = new Point(
                (random.NextDouble() * 2 - 1) * TurbulenceIntensity,
                (random.NextDouble() * 2 - 1) * TurbulenceIntensity
            );
        }

        // Flashes are spaced by nextLightningDelay; each flash sets full visibility and then fades
        // opacity from 0.9 to 0.
        if (stormState == StormState.Active && (DateTime.Now - lastLightningTime) > nextLightningDelay)
        {
            LightningFlash.Visibility = Visibility.Visible;
            LightningFlash.Opacity = 0.9;

            var storyboard = new Storyboard();
            var flashAnimation = new DoubleAnimation
            {
                From = 0.9,
                To = 0,
                Duration = new Duration(TimeSpan.FromSeconds(LightningFlashDuration))
            };
            Storyboard.SetTarget(flashAnimation, LightningFlash);
            Storyboard.SetTargetProperty(flashAnimation, "Opacity");
            storyboard.Children.Add(flashAnimation);
            
            // The element is collapsed after the fade so the flash layer stays hidden between
            // flashes.
            storyboard.Completed += (s, e) =>
            {
                LightningFlash.Visibility = Visibility.Collapsed;
            };
            storyboard.Begin();

            lastLightningTime = DateTime.Now;
            nextLightningDelay = TimeSpan.FromSeconds(random.NextDouble() * 4 + 1);
        }
    }

    private Cloud GenerateCloud(int index, bool isRespawn)
    {
        // While a storm is active, every newly generated or recycled cloud is a large, fast
        // Thunder cloud. A respawned one starts 200 px above the top.
        if (stormState == StormState.Active)
        {
            return new Cloud
            {
                Type = CloudType.Thunder,
                X = random.NextDouble() * currentSize.Width,
                Y = isRespawn ? -200 : random.NextDouble() * currentSize.Height,
                Size = random.Next(200, 450),
                Speed = (random.NextDouble() * 2.5) + 2,
                Layer = random.Next(0, 3)
            };
        }

        var typeRoll = random.NextDouble();
        CloudType type;
        double size;
        double speed;

        if (typeRoll < StoryCloudProbability)
        {
            type = CloudType.Story;
            size = random.Next(250, 400);
            speed = (random.NextDouble() * 1.0) + 1.5;
        }
        else if (typeRoll < StoryCloudProbability + CirrusCloudProbability)
        {
            type = CloudType.Cirrus;
            size = random.Next(200, 350);
            // Cirrus speed is 0.8 to 1.5 per tick before UpdateClouds scales it again by 0.7.
            speed = (random.NextDouble() * CirrusCloudSpeedMultiplier) + AircraftSwaySpeed;
        }
        else
        {
            type = CloudType.Cumulus;
            size = random.Next(60, 140);
            speed = (random.NextDouble() * 1.2) + 1.0;
        }

        return new Cloud
        {
            Type = type,
            X = random.NextDouble() * currentSize.Width,
            Y = isRespawn ? -size : random.NextDouble() * currentSize.Height,
            Size = size,
            Speed = speed,
            Layer = random.Next(0, 3)
        };
    }
    
    private void AddCloudToUI(Cloud cloud)
    {
        // The enum cast maps by numeric value, so the member order of CloudType decides which
        // visual each cloud gets.
        var cloudView = new CloudView
        {
            CloudType = (CloudView.CloudVisualType)cloud.Type,
            CloudSize = cloud.Size,
            CloudLayer = cloud.Layer
        };
        // The model keeps its view so later updates can move and restyle the element without
        // recreating it.
        cloud.UIElement = cloudView;

        Canvas.SetLeft(cloudView, cloud.X);
        Canvas.SetTop(cloudView, cloud.Y);
        
        CloudsLayer.Children.Add(cloudView);
    }

    private void UpdateClouds()
    {
        for (int i = 0; i < clouds.Count; i++)
        {
            var cloud = clouds[i];
            double speedMultiplier = 1.0;
            
            switch(cloud.Type)
            {
                case CloudType.Cirrus:
                    speedMultiplier = CirrusCloudSpeedMultiplier;
                    break;
                case CloudType.Thunder:
                    speedMultiplier = 1.8;
                    break;
            }

            // Final speed is the cloud's own speed times the type factor: 0.7 for Cirrus, 1.8 for
            // Thunder and 1 for the rest.
            cloud.Y += cloud.Speed * speedMultiplier;
            
            // A cloud is recycled once its top is a full cloud size below the bottom edge, so it
            // has fully left the view.
            if (cloud.Y > currentSize.Height + cloud.Size)
            {
                // Only the fresh values are used, and the same Cloud object and CloudView are
                // kept. The list count and the canvas children therefore stay stable. The
                // generated Id is discarded, so the cloud's Id does not change.
                var newCloudData = GenerateCloud(i, true);
                cloud.X = newCloudData.X;
                cloud.Y = newCloudData.Y;
                cloud.Size = newCloudData.Size;
                cloud.Speed = newCloudData.Speed;
                cloud.Layer = newCloudData.Layer;
                cloud.Type = newCloudData.Type;
                
                var uiElement = cloud.UIElement;
                if (uiElement != null)
                {
                    uiElement.CloudType = (CloudView.CloudVisualType)cloud.Type;
                    uiElement.CloudSize = cloud.Size;
                    uiElement.CloudLayer = cloud.Layer;
                    Canvas.SetLeft(uiElement, cloud.X);
                    Canvas.SetTop(uiElement, cloud.Y);
                }
            }
            else
            {
                // Update Y position in UI
                if (cloud.UIElement != null)
                {
                    Canvas.SetTop(cloud.UIElement, cloud.Y);
                }
            }
        }
    }

    private void UpdateWeatherEffects()
    {
        foreach (var drop in raindrops)
        {
            drop.Y += drop.Speed;
            // A drop that passes the bottom is re-seeded 0 to 200 px above the top at a new random
            // column.
            if (drop.Y > currentSize.Height)
            {
                drop.Y = random.NextDouble() * -200;
                drop.X = random.NextDouble() * currentSize.Width;
            }
            
            if (drop.UIElement != null)
            {
                Canvas.SetTop(drop.UIElement, drop.Y);
                Canvas.SetLeft(drop.UIElement, drop.X);
            }
        }
    }

    private void StartStorm()
    {
        stormState = StormState.Active;
        stormStartTime = DateTime.Now;
        
        // The layer is made visible before the rain lines are created. Per tick, rain is moved
        // only by UpdateWeatherEffects.
        WeatherEffectsLayer.Visibility = Visibility.Visible;
        UpdateBackground(true);

        // Extra clouds are appended to the end of the list so that EndStorm can later trim from
        // the end back to CloudCount.
        int currentCloudCount = clouds.Count;
        if (currentCloudCount < StormCloudCount)
        {
            for (int i = currentCloudCount; i < StormCloudCount; i++)
            {
                var newCloud = GenerateCloud(i, false);
                clouds.Add(newCloud);
                AddCloudToUI(newCloud);
            }
        }

        raindrops.Clear();
        RainLayer.Children.Clear();
        for (int i = 0; i < RainDensity; i++)
        {
            // Drops start spread over one screen height above the top edge. They fall 50 to 70 px
            // per tick and are drawn 20 to 30 px long.
            var raindrop = new Raindrop
            {
                X = random.NextDouble() * currentSize.Width,
                Y = random.NextDouble() * -currentSize.Height,
                Speed = ((random.NextDouble() * 10) + 25) * RainSpeedMultiplier,
                Length = (random.NextDouble() * 10) + 20
            };
            
            // Create UI element
            var line = new Line
            {
                X1 = 0, Y1 = 0,
                X2 = 0, Y2 = raindrop.Length,
                Stroke = new SolidColorBrush(Colors.White) { Opacity = 0.4 },
                StrokeThickness = 1.5
            };
            raindrop.UIElement = line;
            
            raindrops.Add(raindrop);
            RainLayer.Children.Add(line);
        }
    }

    private void EndStorm()
    {
        stormState = StormState.Inactive;
        stormStartTime = null;
        
        WeatherEffectsLayer.Visibility = Visibility.Collapsed;
        turbulenceOffset = new Point(0, 0);
        UpdateBackground(false);

        // Trimming removes the last entries, which are the clouds StartStorm added. Remaining
        // Thunder clouds keep their look until they are recycled as normal types.
        if (clouds.Count > CloudCount)
        {
            int cloudsToRemove = clouds.Count - CloudCount;
            for(int i = 0; i < cloudsToRemove; i++)
            {
                var cloud = clouds.Last();
                CloudsLayer.Children.Remove(cloud.UIElement);
                clouds.Remove(cloud);
            }
        }
        
        raindrops.Clear();
        RainLayer.Children.Clear();
    }
    
    private void UpdateBackground(bool isStorming)
    {
        // Both branches write stops 0 and 1, so the background fill must be a LinearGradientBrush
        // with at least two stops.
        var gradientBrush = BackgroundGradient.Fill as LinearGradientBrush;
        if (gradientBrush != null)
        {
            if (isStorming)
            {
                // Storm colours are opaque greys; the clear-sky stops use a partly transparent
                // blue.
                gradientBrush.GradientStops[0].Color = Color.FromArgb(255, 76, 76, 76);
                gradientBrush.GradientStops[1].Color = Color.FromArgb(255, 128, 128, 128);
            }
            else
            {
                gradientBrush.GradientStops[0].Color = Color.FromArgb(77, 52, 152, 219);
                gradientBrush.GradientStops[1].Color = Color.FromArgb(128, 52, 152, 219);
            }
        }
    }
    
    // Cloud class
    public class Cloud
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public CloudType Type { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Size { get; set; }
        public double Speed { get; set; }
        public int Layer { get; set; }
        /// <summary>
        /// Set by AddCloudToUI and kept through every recycle of this cloud.
        /// </summary>
        public CloudView? UIElement { get; set; }
    }
    
    public class Raindrop
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public double X { get; set; }
        public double Y { get; set; }
        public double Speed { get; set; }
        public double Length { get; set; }
        /// <summary>
        /// Holds the rain line created in StartStorm; UpdateWeatherEffects moves it each tick.
        /// </summary>
        public Line? UIElement { get; set; }
    }
    
    public enum AircraftState { Entering, Centered, Exiting }
    public enum StormState { Inactive, Active }
    /// <summary>
    /// Cast to CloudView.CloudVisualType by numeric value, so reordering these members changes the
    /// visuals.
    /// </summary>
    public enum CloudType { Cumulus, Story, Cirrus, Thunder }
}
