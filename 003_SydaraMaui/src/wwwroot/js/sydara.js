// Functions the components call by name through IJSRuntime (files, PDF, grid keys, calendar, time).
(function () {
    "use strict";

    function base64ToBytes(base64) {
        const binary = atob(base64 || "");
        const bytes = new Uint8Array(binary.length);
        for (let i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
        return bytes;
    }

    function downloadBlob(fileName, blob) {
        const url = URL.createObjectURL(blob);
        const a = document.createElement("a");
        a.href = url;
        a.download = fileName || "download";
        a.style.display = "none";
        document.body.appendChild(a);
        a.click();
        a.remove();
        setTimeout(() => URL.revokeObjectURL(url), 60000);
    }

    function pdfUrl(base64) {
        return URL.createObjectURL(new Blob([base64ToBytes(base64)], { type: "application/pdf" }));
    }

    window.sydaraEnsureHostScripts = function (...names) {
        const missing = names.flat().filter(n => typeof window[n] !== "function");
        if (missing.length) throw new Error("Missing host script functions: " + missing.join(", "));
        return true;
    };

    window.sydaraDownloadBase64File = function (fileName, contentType, base64) {
        downloadBlob(fileName, new Blob([base64ToBytes(base64)], { type: contentType || "application/octet-stream" }));
    };

    window.sydaraDownloadTextFile = function (fileName, contentType, text) {
        downloadBlob(fileName, new Blob([text ?? ""], { type: contentType || "text/plain;charset=utf-8" }));
    };

    window.sydaraSetIframePdfBase64 = function (iframeId, base64) {
        const frame = document.getElementById(iframeId);
        if (!frame) return false;
        if (frame.dataset.sydaraPdfUrl) URL.revokeObjectURL(frame.dataset.sydaraPdfUrl);
        const url = pdfUrl(base64);
        frame.dataset.sydaraPdfUrl = url;
        frame.src = url;
        return true;
    };

    window.sydaraPrintBase64Pdf = function (base64) {
        const old = document.getElementById("sydara-pdf-print-frame");
        if (old) {
            URL.revokeObjectURL(old.src);
            old.remove();
        }
        const frame = document.createElement("iframe");
        frame.id = "sydara-pdf-print-frame";
        frame.className = "sydara-pdf-print-frame";
        frame.onload = () => setTimeout(() => {
            try {
                frame.contentWindow.focus();
                frame.contentWindow.print();
            } catch (e) {
                window.open(frame.src, "_blank");
            }
        }, 250);
        frame.src = pdfUrl(base64);
        document.body.appendChild(frame);
    };

    // Detail grid: Enter (Shift+Enter backwards) moves to the next editable cell; cells carry
    // data-sydara-grid-cell="rowIndex:columnName".
    const gridHandlers = new Map();

    window.sydaraGridAttachCellKeyNav = function (hostId, dotNetRef) {
        const host = document.getElementById(hostId);
        if (!host) return false;
        window.sydaraGridDetachCellKeyNav(hostId);
        const handler = e => {
            if (e.key !== "Enter" || e.ctrlKey || e.altKey || e.metaKey || e.isComposing) return;
            if (e.target.closest && (e.target.closest("[data-sydara-grid-dropdown]") || e.target.closest("textarea"))) return;
            const cell = e.target.closest && e.target.closest("[data-sydara-grid-cell]");
            if (!cell || !host.contains(cell) || !cell.dataset.sydaraGridCell) return;
            e.preventDefault();
            e.stopPropagation();
            dotNetRef.invokeMethodAsync("HandleGridCellAdvanceFromJsAsync", cell.dataset.sydaraGridCell, e.shiftKey);
        };
        host.addEventListener("keydown", handler, true);
        gridHandlers.set(hostId, { host, handler });
        return true;
    };

    window.sydaraGridDetachCellKeyNav = function (hostId) {
        const entry = gridHandlers.get(hostId);
        if (!entry) return;
        entry.host.removeEventListener("keydown", entry.handler, true);
        gridHandlers.delete(hostId);
    };

    window.sydaraGridFocusCell = function (cellId) {
        const cell = Array.from(document.querySelectorAll("[data-sydara-grid-cell]"))
            .find(c => c.dataset.sydaraGridCell === cellId);
        if (!cell) return false;
        const input = cell.querySelector("input:not([type=hidden]):not([disabled]), textarea:not([disabled]), select:not([disabled]), button:not([disabled]), [tabindex]:not([tabindex='-1'])");
        const target = input || cell;
        if (!input && !cell.hasAttribute("tabindex")) cell.setAttribute("tabindex", "-1");
        target.focus();
        if (input && typeof input.select === "function" && /^(text|search|tel|number|)$/i.test(input.type || "")) {
            try { input.select(); } catch (e) { /* not selectable */ }
        }
        target.scrollIntoView({ block: "nearest", inline: "nearest" });
        return document.activeElement === target;
    };

    window.sydaraGridShouldMoveHorizontal = function (key) {
        const el = document.activeElement;
        if (!el || !(el instanceof HTMLInputElement || el instanceof HTMLTextAreaElement)) return true;
        let start, end;
        try {
            start = el.selectionStart;
            end = el.selectionEnd;
        } catch (e) {
            return true;
        }
        if (start === null || end === null) return true;
        if (start !== end) return false;
        return key === "ArrowLeft" ? start === 0 : end === (el.value || "").length;
    };

    // Dropdown editor inside a grid cell: Enter/Tab advance through .NET (HandleGridAdvanceKeyAsync)
    // once the open list had its chance to take the key.
    window.sydaraGridDropdownAttachKeyNav = function (root, dotNetRef) {
        if (!root) return;
        window.sydaraGridDropdownDetachKeyNav(root);
        root.setAttribute("data-sydara-grid-dropdown", "");
        const handler = e => {
            if (e.key !== "Enter" || e.ctrlKey || e.altKey || e.metaKey || e.shiftKey || e.isComposing) return;
            e.preventDefault();
            dotNetRef.invokeMethodAsync("HandleGridAdvanceKeyAsync");
        };
        root.addEventListener("keydown", handler);
        root.__sydaraGridDropdownHandler = handler;
    };

    window.sydaraGridDropdownDetachKeyNav = function (root) {
        if (!root || !root.__sydaraGridDropdownHandler) return;
        root.removeEventListener("keydown", root.__sydaraGridDropdownHandler);
        delete root.__sydaraGridDropdownHandler;
    };

    window.sydaraGridDropdownBlurActiveInput = function (root) {
        const el = document.activeElement;
        if (el && root && root.contains(el) && typeof el.blur === "function") el.blur();
    };

    window.sydaraScrollDataGridRowIntoView = function (containerId, index, isLast) {
        const container = document.getElementById(containerId);
        if (!container) return;
        const rows = container.querySelectorAll("tbody tr");
        const row = rows[index];
        if (isLast) {
            let scroller = row ? row.parentElement : container;
            while (scroller && scroller !== document.body && scroller.scrollHeight <= scroller.clientHeight) scroller = scroller.parentElement;
            if (scroller) scroller.scrollTop = scroller.scrollHeight;
        }
        if (row) row.scrollIntoView({ block: "nearest" });
    };

    window.sydaraCalendarGetScroll = function (selector) {
        const el = document.querySelector(selector);
        return el ? { top: el.scrollTop, left: el.scrollLeft } : { top: 0, left: 0 };
    };

    window.sydaraCalendarSetScroll = function (selector, top, left) {
        const el = document.querySelector(selector);
        if (!el) return;
        el.scrollTop = top || 0;
        el.scrollLeft = left || 0;
    };

    window.sydaraCalendarScrollToCurrentTime = function (selector) {
        const el = document.querySelector(selector);
        if (!el) return;
        const marker = el.querySelector(".current-time, .current-time-line, .now-indicator");
        if (marker) {
            marker.scrollIntoView({ block: "center" });
            return;
        }
        const now = new Date();
        const fraction = (now.getHours() * 60 + now.getMinutes()) / 1440;
        el.scrollTop = Math.max(0, el.scrollHeight * fraction - el.clientHeight / 3);
    };

    // .NET-style format (yyyy MM dd HH mm ss ...) of a UTC instant in the browser's local time.
    window.sydaraTime = {
        formatUtc: function (isoUtc, format) {
            const d = new Date(isoUtc);
            if (isNaN(d.getTime())) return "";
            const pad = (n, w) => String(n).padStart(w, "0");
            const h12 = d.getHours() % 12 || 12;
            const tokens = {
                yyyy: pad(d.getFullYear(), 4), yy: pad(d.getFullYear() % 100, 2),
                MM: pad(d.getMonth() + 1, 2), M: String(d.getMonth() + 1),
                dd: pad(d.getDate(), 2), d: String(d.getDate()),
                HH: pad(d.getHours(), 2), H: String(d.getHours()),
                hh: pad(h12, 2), h: String(h12),
                mm: pad(d.getMinutes(), 2), m: String(d.getMinutes()),
                ss: pad(d.getSeconds(), 2), s: String(d.getSeconds()),
                fff: pad(d.getMilliseconds(), 3),
                tt: d.getHours() < 12 ? "AM" : "PM"
            };
            return (format || "yyyy-MM-dd HH:mm:ss").replace(/yyyy|yy|MM|M|dd|d|HH|H|hh|h|mm|m|ss|s|fff|tt|'[^']*'/g,
                t => t.startsWith("'") ? t.slice(1, -1) : tokens[t]);
        }
    };
})();
