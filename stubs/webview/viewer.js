// Stand-in for the WELRERIO Pygmy web viewer: speaks the host's message protocol and lists the
// project archive's .dtsx entries with the DTS:ObjectName of their DTS:Executable elements.
"use strict";

const host = window.chrome.webview;
const dtsNamespace = "www.microsoft.com/SqlServer/Dts";

function setStatus(text) {
  document.getElementById("status").textContent = text;
}

/**
 * Reads the archive's central directory; each entry inflates its own bytes when asked.
 */
function readZipEntries(bytes) {
  const view = new DataView(bytes.buffer, bytes.byteOffset, bytes.byteLength);
  let end = bytes.length - 22;
  while (end >= 0 && view.getUint32(end, true) !== 0x06054b50) {
    end--;
  }

  if (end < 0) {
    throw new Error("the archive has no zip central directory");
  }

  const entries = [];
  let offset = view.getUint32(end + 16, true);
  for (let index = view.getUint16(end + 10, true); index > 0; index--) {
    if (view.getUint32(offset, true) !== 0x02014b50) {
      throw new Error("the archive's central directory is damaged");
    }

    const method = view.getUint16(offset + 10, true);
    const compressedSize = view.getUint32(offset + 20, true);
    const nameLength = view.getUint16(offset + 28, true);
    const localOffset = view.getUint32(offset + 42, true);
    const dataStart = localOffset + 30 + view.getUint16(localOffset + 26, true) + view.getUint16(localOffset + 28, true);
    entries.push({
      name: new TextDecoder().decode(bytes.subarray(offset + 46, offset + 46 + nameLength)),
      text: () => inflate(method, bytes.subarray(dataStart, dataStart + compressedSize))
    });
    offset += 46 + nameLength + view.getUint16(offset + 30, true) + view.getUint16(offset + 32, true);
  }

  return entries;
}

async function inflate(method, data) {
  if (method === 0) {
    return new TextDecoder().decode(data);
  }

  if (method !== 8) {
    throw new Error(`zip compression method ${method} is not supported`);
  }

  return new Response(new Blob([data]).stream().pipeThrough(new DecompressionStream("deflate-raw"))).text();
}

/**
 * Null when the package is not well-formed XML.
 */
function executableNames(xml) {
  const document = new DOMParser().parseFromString(xml, "application/xml");
  if (document.getElementsByTagName("parsererror").length > 0) {
    return null;
  }

  return Array.from(document.getElementsByTagNameNS(dtsNamespace, "Executable"), element => element.getAttributeNS(dtsNamespace, "ObjectName"));
}

async function load(message) {
  document.getElementById("file-name").textContent = message.fileName;
  const bytes = Uint8Array.from(atob(message.contentBase64), character => character.charCodeAt(0));
  const packages = readZipEntries(bytes).filter(entry => entry.name.toLowerCase().endsWith(".dtsx")
    && (!message.restrictToPreferredPackage || entry.name === message.preferredPackageEntryPath));
  const list = document.getElementById("packages");
  list.replaceChildren();
  for (const entry of packages) {
    const names = executableNames(await entry.text());
    if (names === null) {
      host.postMessage({ type: "dtsx/webviewWarn", message: "Package is not well-formed XML.", context: { entry: entry.name } });
      continue;
    }

    const title = document.createElement("h2");
    title.textContent = entry.name;
    const items = document.createElement("ul");
    for (const name of names) {
      const item = document.createElement("li");
      item.textContent = name;
      items.append(item);
    }

    list.append(title, items);
  }

  setStatus(`${packages.length} package(s)`);
}

host.addEventListener("message", event => {
  const message = event.data;
  if (message.type === "dtsx/loadProgress") {
    setStatus(`${message.phase} ${message.message}`);
  } else if (message.type === "dtsx/load") {
    load(message).catch(error => {
      setStatus("The archive could not be read.");
      host.postMessage({ type: "dtsx/webviewError", message: `Could not read '${message.fileName}': ${error.message}.` });
    });
  }
});

host.postMessage({ type: "dtsx/webviewReady" });
