/*
 * Shows a small top-right strip of runtime stats inside a UI Toolkit document. Start builds a row
 * of four elements once: an import progress indicator, the stats label, a battery indicator and
 * the application version. Update smooths the frame time on every frame but rewrites only the
 * stats label, at most once per updateInterval of unscaled time. That text joins a license string
 * from LicenseManager.Instance with FPS, frame milliseconds and allocated memory.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Profiling;

namespace SymeVex.Utility
{
    /// <summary>
    /// シンプルなパフォーマンス統計表示オーバーレイ
    /// UI Toolkitベースでライセンス情報とFPS/メモリ使用量を表示
    /// 右上: ライセンス情報 + FPS表示
    /// </summary>
    public class QuickStatsOverlay : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before Start runs, since CreateStatsLabel reads its rootVisualElement
        /// with no null check.
        /// </summary>
        [SerializeField]
        private UIDocument uiDocument;

        /// <summary>
        /// Seconds of unscaled time between label refreshes, so the rate holds even when
        /// Time.timeScale is zero.
        /// </summary>
        [SerializeField]
        private float updateInterval = 0.5f;

        [SerializeField]
        private int fontSize = 12;

        [SerializeField]
        private Color textColor = new Color(1f, 1f, 1f, 0.7f);

        // UI Elements
        private Label statsLabel;

        // Performance tracking
        private float deltaTime = 0.0f;

        /// <summary>
        /// Collects unscaled time since the last refresh and is reset to zero, not reduced, so any
        /// overshoot past the interval is dropped.
        /// </summary>
        private float timeSinceLastUpdate = 0f;

        /// <summary>
        /// Initialize UI on start
        /// </summary>
        private void Start()
        {
            // Runs once, so statsLabel exists before Update first writes to it.
            CreateStatsLabel();
        }

        /// <summary>
        /// Create stats paragraph in top-right corner
        /// </summary>
        private void CreateStatsLabel()
        {
            // Get root visual element
            var root = uiDocument.rootVisualElement;
            
            // Create container for right-side stats (License + FPS + Battery)
            var rightContainer = new VisualElement();
            // Absolute positioning with top and right offsets pins the row to the corner without
            // moving other content in the root.
            rightContainer.style.position = Position.Absolute;
            rightContainer.style.top = 5;
            rightContainer.style.right = 5;
            // Children appear left to right in the order they are added below.
            rightContainer.style.flexDirection = FlexDirection.Row;
            rightContainer.style.alignItems = Align.Center;

            // Create stats label
            statsLabel = new Label();
            statsLabel.style.fontSize = fontSize;
            statsLabel.style.color = textColor;
            statsLabel.style.unityFontStyleAndWeight = FontStyle.Normal;
            statsLabel.style.backgroundColor = new Color(0, 0, 0, 0.3f);
            statsLabel.style.paddingLeft = 6;
            statsLabel.style.paddingRight = 6;
            statsLabel.style.paddingTop = 3;
            statsLabel.style.paddingBottom = 3;
            statsLabel.style.borderTopLeftRadius = 4;
            statsLabel.style.borderTopRightRadius = 4;
            statsLabel.style.borderBottomLeftRadius = 4;
            statsLabel.style.borderBottomRightRadius = 4;

            // Create import progress indicator
            var importIndicator = new SymeVex.UIToolkit.ImportProgressIndicator();

            // Create battery indicator
            var batteryIndicator = new SymeVex.UIToolkit.BatteryIndicator();

            // Add import indicator (leftmost)
            rightContainer.Add(importIndicator);

            // Add stats label (FPS)
            rightContainer.Add(statsLabel);

            // Add battery indicator
            rightContainer.Add(batteryIndicator);

            // Add version text (rightmost)
            var versionLabel = new Label(Application.version);
            versionLabel.style.fontSize = fontSize;
            versionLabel.style.color = textColor;
            versionLabel.style.backgroundColor = new Color(0, 0, 0, 0.3f);
            versionLabel.style.paddingLeft = 6;
            versionLabel.style.paddingRight = 6;
            versionLabel.style.paddingTop = 3;
            versionLabel.style.paddingBottom = 3;
            versionLabel.style.borderTopLeftRadius = 4;
            versionLabel.style.borderTopRightRadius = 4;
            versionLabel.style.borderBottomLeftRadius = 4;
            versionLabel.style.borderBottomRightRadius = 4;
            versionLabel.style.marginLeft = 4;
            rightContainer.Add(versionLabel);

            // Add to root
            root.Add(rightContainer);

            // Bring to front
            rightContainer.BringToFront();
        }

        /// <summary>
        /// Update FPS calculation
        /// </summary>
        private void Update()
        {
            // Update FPS counter
            deltaTime += (Time.unscaledDeltaTime - deltaTime) * 0.1f;
            
            // Update UI at specified interval
            timeSinceLastUpdate += Time.unscaledDeltaTime;
            if (timeSinceLastUpdate < updateInterval) return;
            
            timeSinceLastUpdate = 0f;

            // Calculate stats
            float fps = 1.0f / deltaTime;
            float ms = deltaTime * 1000f;
            // Divides bytes by 1024 × 1024 to get mebibytes.
            float memoryMB = Profiler.GetTotalAllocatedMemoryLong() / 1048576f;

            // Get license info
            string licenseText = GetLicenseText();

            // Update UI (License + Performance stats)
            statsLabel.text = $"{licenseText} | FPS: {fps:F0} | CPU: {ms:F1}ms | RAM: {memoryMB:F0}MB";
        }

        /// <summary>
        /// Get license status text for display
        /// </summary>
        private string GetLicenseText()
        {
            var licenseManager = License.LicenseManager.Instance;
            // Falls back to a placeholder when no LicenseManager instance exists yet.
            if (licenseManager == null) return "License: Unknown";

            switch (licenseManager.CurrentLicense)
            {
                case License.LicenseType.Demo:
                    return "Demo";

                case License.LicenseType.Standard:
                    return "Standard";

                case License.LicenseType.Pro:
                    // Pro adds a remaining-day count only when the manager reports expiry as near.
                    if (licenseManager.IsExpiringSoon())
                    {
                        int days = licenseManager.GetDaysUntilExpiry();
                        return $"Pro ({days}d left)";
                    }
                    return "Pro";

                case License.LicenseType.Studio:
                    // Studio uses the manager's own status text instead of a fixed label.
                    return licenseManager.GetLicenseStatusText();

                default:
                    return "License: Unknown";
            }
        }
    }
}
